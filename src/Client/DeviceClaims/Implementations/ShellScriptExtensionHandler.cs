using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Runs ".sh" device scripts through /bin/sh, so a saved script needs no exec bit.
/// </summary>
public class ShellScriptExtensionHandler : ScriptExtensionHandler
{
    public ShellScriptExtensionHandler() : base(".sh")
    {
    }

    public override ProcessStartInfo CreateProcessInfo(string filePath, string args) =>
        new("/bin/sh", $"\"{filePath}\" {args}");
}
