using Shared.Base.Log;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
/// Packs the log files and extra information into a zip: for the user (SaveLogs) or, when a
/// gateway asks, for the controller (SendLogs). The extra information comes from OnSaveLogs, which
/// writes into the folder it is given and returns the app shortcuts.
/// </summary>
public class LogPackageHandler : ISendLogsHandler
{
    private readonly IReadOnlyList<string> _logPaths;
    private readonly ControllerApi? _controllerApi;
    private readonly LogPackageHandler? _parent;

    public LogPackageHandler(IReadOnlyList<string> logPaths)
    {
        _logPaths = logPaths;
    }

    private LogPackageHandler(LogPackageHandler parent, ControllerApi controllerApi)
    {
        _logPaths = parent._logPaths;
        _parent = parent;
        _controllerApi = controllerApi;
    }

    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// A handler that uploads through one session's controller; it packs what this one packs.
    /// </summary>
    public LogPackageHandler ForController(ControllerApi controllerApi) => new(this, controllerApi);

    /// <summary>
    /// The path of the new zip, which the caller owns; null when packing failed.
    /// </summary>
    public string? SaveLogs()
    {
        var extraInfo = Filesystem.CreateTempDirectory();
        try
        {
            var shortcuts = (_parent ?? this).OnSaveLogs?.Invoke(extraInfo);
            if (shortcuts != null)
            {
                File.WriteAllText(Path.Combine(extraInfo, "shortcuts.json"), shortcuts.Shortcuts.ToJson(Serializer.IndentedJson));
            }

            return Filesystem.CreateTempZipFromPaths(_logPaths.Select(path => (path, "logs")).Append((extraInfo, "info")));
        }
        catch (Exception e)
        {
            Log.Error($"Failed to pack the logs: {e.Message}");
            return null;
        }
        finally
        {
            Directory.Delete(extraInfo, true);
        }
    }

    /// <summary>
    /// Uploads a package under the id the gateway gave; the zip is deleted afterwards. Failures
    /// throw, so the gateway gets an error.
    /// </summary>
    public void SendLogs(string id, string hostname)
    {
        if (_controllerApi == null)
        {
            throw new InvalidOperationException("There is no controller to send the logs to.");
        }

        var zipPath = SaveLogs() ?? throw new IOException("The logs could not be packed.");
        Log.Info($"Sending logs as '{id}'.");
        _controllerApi.UploadLogs(id, hostname, zipPath);
    }
}
