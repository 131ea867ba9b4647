/*
 * Two states; default(LogicStatus) is Working, as it is the zero value.
 */
namespace Shared.Base.Types;

public enum LogicStatus
{
    Working,
    Idle
}
