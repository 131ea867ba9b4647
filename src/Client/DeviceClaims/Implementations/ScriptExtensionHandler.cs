/*
 * Base class for per-extension process launchers; DeviceScriptHandler looks them up by Extension
 * to build a script's ProcessStartInfo.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

public abstract class ScriptExtensionHandler
{
    public readonly string Extension;

    protected ScriptExtensionHandler(string extension)
    {
        Extension = extension;
    }

    public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
}
