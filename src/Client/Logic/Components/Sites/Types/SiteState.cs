/*
 * A site's state: no tunnel, tunnel without login, or logged in.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

public enum SiteState
{
    Disconnected,
    Connecting,
    Connected
}
