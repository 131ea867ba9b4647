/*
 * The kinds DetectOs can return, with Other for any remaining platform.
 */
namespace Shared.Debug;

public enum OperatingSystem
{
    Windows,
    Linux,
    MacOs,
    Other
}
