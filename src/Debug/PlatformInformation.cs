/*
 * Classifies the running OS and formats a line combining its description, architecture and
 * detected kind.
 */
using System.Runtime.InteropServices;

namespace Shared.Debug;

public static class PlatformInformation
{
    public static OperatingSystem DetectOs()
    {
        // Checks run Windows, Linux, macOS in turn; a platform matching none reports Other.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OperatingSystem.Windows;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return OperatingSystem.Linux;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OperatingSystem.MacOs;
        return OperatingSystem.Other;
    }

    public static string PrintOs() =>
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}, {DetectOs()})";
}
