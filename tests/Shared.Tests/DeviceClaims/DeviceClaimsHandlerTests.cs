/*
 * Drives DeviceClaimsHandler end to end in a temporary folder created for each test instance and
 * deleted in Dispose. The first test reads file and process claims through
 * DefaultOnDemandClaimProvider. The second runs a script claim through a DeviceScriptHandler whose
 * settings come from a DispatchProxy. There the download delegate records each request, so the
 * test can tell whether a checksum match skipped the download.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller.Contracts;
using Xunit;

namespace Shared.Tests.DeviceClaims;

public class DeviceClaimsHandlerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("device-claims-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task OnDemandFileAndProcessClaims_ReachTheToken()
    {
        var file = Path.Combine(_folder, "posture.conf");
        // Five bytes, so the fileSize claim should be 5 (as a long).
        await File.WriteAllTextAsync(file, "12345");
        var handler = new DeviceClaimsHandler(new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(), new NullDeviceScriptHandler());
        var updates = 0;
        // Counts DeviceClaimsUpdated events: one update call with four claims is expected to raise
        // exactly one.
        handler.DeviceClaimsUpdated += _ => updates++;

        await handler.StartDeviceClaimsUpdateAsync(new List<OnDemandClaimContract>
        {
            new() { Name = "confSize", Command = "fileSize", Parameter = file },
            new() { Name = "confExists", Command = "fileExists", Parameter = file },
            new() { Name = "otherExists", Command = "fileExists", Parameter = file + ".missing" },
            new() { Name = "selfRunning", Command = "processRunning", Parameter = Process.GetCurrentProcess().ProcessName }
        }, null, null);

        // The on-demand results sit under the "onDemand" claim as a dictionary keyed by claim
        // name.
        var onDemand = (Dictionary<string, object>)handler.DeviceClaimsToken.Claims["onDemand"];
        Assert.Equal(5L, onDemand["confSize"]);
        Assert.Equal(true, onDemand["confExists"]);
        Assert.Equal(false, onDemand["otherExists"]);
        Assert.Equal(true, onDemand["selfRunning"]);
        Assert.Equal(1, updates);
    }

    [Fact]
    public async Task DeviceScript_IsCheckedDownloadedSavedAndRun()
    {
        var scriptsPath = Path.Combine(_folder, "scripts");
        Directory.CreateDirectory(scriptsPath);
        // A stale file under the expected name whose content does not match the checksum below, so
        // the first update must download the script again.
        await File.WriteAllTextAsync(Path.Combine(scriptsPath, "greet.sh"), "echo stale copy\n");
        var script = Encoding.UTF8.GetBytes("echo \"hello $1\"\n");
        var checksums = new List<DeviceScriptChecksumContract>
        {
            new() { Name = "greet", Filename = "greet.sh", ChecksumSha256 = Convert.ToHexString(SHA256.HashData(script)) }
        };
        var claims = new List<OnDemandClaimContract>
        {
            new() { Name = "greeting", Command = "runScript", Parameter = "greet", Args = "world", Timeout = 10 }
        };
        var downloads = new List<string>();
        // Stands in for the controller download: it records the requested names and always returns
        // the same single script.
        List<DeviceScriptFileContract> Download(IEnumerable<string> names)
        {
            downloads.AddRange(names);
            return new List<DeviceScriptFileContract> { new() { Name = "greet", Filename = "greet.sh", File = script } };
        }

        var scriptHandler = new DeviceScriptHandler(Settings(scriptsPath), new List<ScriptExtensionHandler> { new ShellScriptExtensionHandler() });
        var handler = new DeviceClaimsHandler(new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(), scriptHandler);
        try
        {
            await handler.StartDeviceClaimsUpdateAsync(claims, checksums, Download);
            Assert.Equal(new[] { "greet" }, downloads);
            Assert.Equal(script, await File.ReadAllBytesAsync(Path.Combine(scriptsPath, "greet.sh")));
            Assert.Equal("hello world", ((Dictionary<string, object>)handler.DeviceClaimsToken.Claims["onDemand"])["greeting"]);

            // The saved copy now matches its checksum: it runs again without a download.
            await handler.StartDeviceClaimsUpdateAsync(claims, checksums, Download);
            Assert.Single(downloads);
            Assert.Equal("hello world", ((Dictionary<string, object>)handler.DeviceClaimsToken.Claims["onDemand"])["greeting"]);
        }
        finally
        {
            handler.CleanUp();
        }
    }

    /// <summary>
    /// Builds an ISettingsManager that answers only the ScriptsPath getter. Any other member the
    /// handler reads throws NotSupportedException and fails the test.
    /// </summary>
    private static ISettingsManager Settings(string scriptsPath)
    {
        var settings = DispatchProxy.Create<ISettingsManager, ScriptsPathSettings>();
        ((ScriptsPathSettings)(object)settings).ScriptsPath = scriptsPath;
        return settings;
    }

    public class ScriptsPathSettings : DispatchProxy
    {
        public string ScriptsPath;

        /// <summary>
        /// Property getters reach the proxy as get_ methods, hence the name check.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.Name == "get_ScriptsPath" ? ScriptsPath : throw new NotSupportedException(targetMethod.Name);
    }
}
