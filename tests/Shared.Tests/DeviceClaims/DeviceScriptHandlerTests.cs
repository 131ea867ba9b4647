/*
 * Runs a DeviceScriptHandler on a real SettingsManager over a fresh temporary directory: a
 * checksum check, then saving, running and checking the script again. A second test covers a
 * mismatching file and a file name that leaves the scripts folder.
 */
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility;
using Xunit;

namespace Shared.Tests.DeviceClaims;

public class DeviceScriptHandlerTests : IDisposable
{
    private static readonly byte[] Script = Encoding.UTF8.GetBytes("echo \"posture $1\"\n");
    private readonly string _scripts;
    private readonly DeviceScriptHandler _handler;

    public DeviceScriptHandlerTests()
    {
        // Each test gets its own temporary root; Dispose deletes the directory that holds
        // ScriptsPath recursively.
        var settings = new SettingsManager(Filesystem.CreateTempDirectory());
        _scripts = settings.ScriptsPath;
        _handler = new DeviceScriptHandler(settings, new List<ScriptExtensionHandler> { new ShellScriptExtensionHandler() });
    }

    public void Dispose()
    {
        _handler.CleanUp();
        Directory.Delete(Path.GetDirectoryName(_scripts)!, true);
    }

    private static DeviceScriptChecksumContract Checksum(string file, byte[] content) =>
        new() { Name = "check", Filename = file, ChecksumSha256 = Convert.ToHexString(SHA256.HashData(content)) };

    [Fact]
    public async Task CheckSaveAndRun_ShellScript()
    {
        // Nothing is on disk yet, so the only checksum lands in the download map (name to path)
        // and none in present.
        var toDownload = _handler.CheckScripts(new List<DeviceScriptChecksumContract> { Checksum("check.sh", Script) }, out var present);
        Assert.Empty(present);
        var path = Assert.Single(toDownload).Value;

        await _handler.SaveScriptsAsync(Task.FromResult(new List<DeviceScriptFileContract>
        {
            new() { Name = "check", Filename = "check.sh", File = Script }
        }));
        // The path comes from the check above; "ok" becomes $1 of the script, hence "posture ok".
        var output = await _handler.RunDeviceScriptAsync(Task.FromResult(path), "ok", 5000, CancellationToken.None);

        Assert.Equal("posture ok", output);
        // CleanUp is expected to leave the saved script in place: the next check finds it matching
        // and lists it as present under the same path.
        _handler.CleanUp();
        _handler.CheckScripts(new List<DeviceScriptChecksumContract> { Checksum("check.sh", Script) }, out present);
        Assert.Equal(path, present["check"]);
    }

    [Fact]
    public void CheckScripts_ChecksumMismatchDownloadsAgain_OutsideNamesAreSkipped()
    {
        Directory.CreateDirectory(_scripts);
        // Content differs from Script, so its checksum does not match.
        File.WriteAllText(Path.Combine(_scripts, "check.sh"), "echo tampered\n");

        var toDownload = _handler.CheckScripts(new List<DeviceScriptChecksumContract>
        {
            Checksum("check.sh", Script),
            new() { Name = "escape", Filename = "../escape.sh", ChecksumSha256 = "00" }
        }, out var present);

        Assert.Empty(present);
        // "escape" appears in neither result because its file name points outside the scripts
        // folder.
        Assert.Equal(new[] { "check" }, toDownload.Keys);
    }
}
