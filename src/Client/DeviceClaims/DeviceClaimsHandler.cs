using System.Text.Json;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Builds the device-claims token: what the system information provider reports, plus the results of
/// the on-demand claims the controller asked for (device scripts included) under "onDemand".
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    private const string RunScriptCommand = "runScript";
    private const int DefaultScriptTimeoutSeconds = 5;

    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IOnDemandClaimProvider _onDemandClaimProvider;
    private readonly IDeviceScriptHandler _deviceScriptHandler;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private string _claimsJson;

    public DeviceClaimsHandler(
        ISystemInformationProvider systemInformationProvider,
        IOnDemandClaimProvider onDemandClaimProvider,
        IDeviceScriptHandler deviceScriptHandler)
    {
        _systemInformationProvider = systemInformationProvider;
        _onDemandClaimProvider = onDemandClaimProvider;
        _deviceScriptHandler = deviceScriptHandler;
    }

    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    /// <summary>
    /// Raised with the new token whenever an update changes the claims.
    /// </summary>
    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    /// <summary>
    /// Raised when the device slept while scripts ran: their timeouts, and so their results, are
    /// not to be trusted, and the claims should be evaluated again.
    /// </summary>
    public event Action DeviceClaimsNeedUpdate;

    /// <summary>
    /// Updates run one at a time. Scripts are checked against their checksums, the missing or
    /// changed ones downloaded and saved, then every runScript claim runs its script.
    /// </summary>
    public async Task StartDeviceClaimsUpdateAsync(
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        onDemandClaims ??= new List<OnDemandClaimContract>();
        await _updateLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var results = new Dictionary<string, object>();
            var scriptClaims = onDemandClaims.Where(IsRunScript).ToList();
            foreach (var claim in onDemandClaims.Where(claim => !IsRunScript(claim)))
            {
                results[KeyOf(claim)] = Evaluate(claim);
            }

            var sleptWhileRunning = false;
            if (scriptClaims.Count > 0)
            {
                using var timingMonitor = new TimingMonitor();
                timingMonitor.Start();
                var scriptPaths = PrepareScripts(deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(), downloadFunction);
                var runs = scriptClaims.Select(claim => RunScriptAsync(claim, scriptPaths)).ToList();
                var outputs = await Task.WhenAll(runs).ConfigureAwait(false);
                for (var i = 0; i < scriptClaims.Count; i++)
                {
                    results[KeyOf(scriptClaims[i])] = outputs[i];
                }

                sleptWhileRunning = timingMonitor.SleepDetected();
            }

            var claims = CreateSystemClaims();
            claims["onDemand"] = results;
            Publish(new DeviceClaimsToken(claims));

            if (sleptWhileRunning)
            {
                Log.Warn("The device slept while device scripts ran. Device claims need another update.");
                DeviceClaimsNeedUpdate?.Invoke();
            }
        }
        finally
        {
            _updateLock.Release();
        }
    }

    public void CleanUp()
    {
        _deviceScriptHandler.CleanUp();
    }

    private static string KeyOf(OnDemandClaimContract claim) => claim.Name ?? claim.Command ?? "";

    private static bool IsRunScript(OnDemandClaimContract claim) =>
        string.Equals(claim.Command, RunScriptCommand, StringComparison.OrdinalIgnoreCase);

    private Dictionary<string, object> CreateSystemClaims()
    {
        var claims = new Dictionary<string, object>
        {
            ["os"] = _systemInformationProvider.OsInformation,
            ["deviceId"] = _systemInformationProvider.DeviceInfo.DeviceId,
            ["clientVersion"] = _systemInformationProvider.GetClientVersion(),
            ["locale"] = _systemInformationProvider.GetLocale(),
            ["isAdmin"] = _systemInformationProvider.IsAdmin(),
            ["macAddresses"] = _systemInformationProvider.GetFilteredMacAddresses(),
            ["firewallEnabled"] = _systemInformationProvider.IsFirewallEnabled()
        };
        foreach (var customClaim in _systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object>())
        {
            claims[customClaim.Key] = customClaim.Value;
        }

        return claims;
    }

    /// <summary>
    /// A failed check is logged and reported as null, so one bad claim does not stop the others.
    /// </summary>
    private object Evaluate(OnDemandClaimContract claim)
    {
        var parameter = claim.Parameter;
        try
        {
            return claim.Command?.ToLowerInvariant() switch
            {
                "filesize" => _onDemandClaimProvider.FileSize(parameter),
                "fileexists" => _onDemandClaimProvider.FileExists(parameter),
                "filecreated" => _onDemandClaimProvider.FileCreated(parameter),
                "fileupdated" => _onDemandClaimProvider.FileUpdated(parameter),
                "fileversion" => _onDemandClaimProvider.FileVersion(parameter),
                "filesha512" => _onDemandClaimProvider.FileSHA512(parameter),
                "processrunning" => _onDemandClaimProvider.ProcessRunning(parameter),
                "processlist" => _onDemandClaimProvider.ProcessList(),
                "servicerunning" => _onDemandClaimProvider.ServiceRunning(parameter),
                "servicelist" => _onDemandClaimProvider.ServiceList(),
                "regexists" => _onDemandClaimProvider.RegExists(parameter),
                "regquery" => _onDemandClaimProvider.RegQuery(parameter),
                _ => throw new NotSupportedException($"unknown command '{claim.Command}'")
            };
        }
        catch (Exception e)
        {
            Log.Warn($"On-demand claim '{claim.Name}' failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Script name to a task giving its local path: at once for scripts already in place, after
    /// download and save for the others.
    /// </summary>
    private Dictionary<string, Task<string>> PrepareScripts(
        List<DeviceScriptChecksumContract> checksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        // The locks of the previous update are released before the scripts are checked again.
        _deviceScriptHandler.CleanUp();
        var toDownload = _deviceScriptHandler.CheckScripts(checksums, out var present);
        var paths = present.ToDictionary(script => script.Key, script => Task.FromResult(script.Value));
        if (toDownload.Count == 0)
        {
            return paths;
        }

        Log.Info($"Downloading {toDownload.Count} device script(s).");
        var names = toDownload.Keys.ToList();
        var saveTask = _deviceScriptHandler.SaveScriptsAsync(Task.Run(() => downloadFunction(names)));
        foreach (var script in toDownload)
        {
            paths[script.Key] = PathAfterSaveAsync(saveTask, script.Value);
        }

        return paths;
    }

    private static async Task<string> PathAfterSaveAsync(Task saveTask, string path)
    {
        await saveTask.ConfigureAwait(false);
        return path;
    }

    private Task<string> RunScriptAsync(OnDemandClaimContract claim, Dictionary<string, Task<string>> scriptPaths)
    {
        if (claim.Parameter == null || !scriptPaths.TryGetValue(claim.Parameter, out var pathTask))
        {
            Log.Warn($"Device script '{claim.Parameter}' of claim '{claim.Name}' is not available.");
            return Task.FromResult<string>(null);
        }

        var timeoutSeconds = claim.Timeout > 0 ? claim.Timeout : DefaultScriptTimeoutSeconds;
        return _deviceScriptHandler.RunDeviceScriptAsync(pathTask, claim.Args, timeoutSeconds * 1000, CancellationToken.None);
    }

    /// <summary>
    /// Tokens are compared by their JSON, so an update that changes nothing raises no event.
    /// </summary>
    private void Publish(DeviceClaimsToken token)
    {
        var claimsJson = JsonSerializer.Serialize(token.Claims);
        DeviceClaimsToken = token;
        if (claimsJson == _claimsJson)
        {
            return;
        }

        _claimsJson = claimsJson;
        Log.Debug($"Device claims updated: {claimsJson}");
        DeviceClaimsUpdated?.Invoke(token);
    }
}
