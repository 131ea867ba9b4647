/*
 * Tells whether any gateway logic still has an update pending.
 */
namespace Shared.Client.Logic.Components.Sites;

public enum SitesLogicStatus
{
    Working,
    Idle
}
