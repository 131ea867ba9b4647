/*
 * States of a profile switch: none started, in progress, or finished.
 */
namespace Shared.Client.App;

public enum ProfileSwitching
{
    None,
    Switching,
    Done
}
