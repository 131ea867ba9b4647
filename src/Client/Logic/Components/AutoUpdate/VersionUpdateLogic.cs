using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Acts once on each client update URL the controller names. Without force the user is only told
/// where the update is; with force it is downloaded into the download folder first and the user
/// gets the file. A failed download is reported with the URL and tried again on the next trigger.
/// </summary>
public class VersionUpdateLogic : IVersionUpdateLogic
{
    private static readonly HttpClient HttpClient = new();

    private readonly object _lock = new();
    private readonly string _downloadFolder;
    private string? _handledUrl;

    public VersionUpdateLogic(string downloadFolder)
    {
        _downloadFolder = downloadFolder;
    }

    public event Action<UpdateClientResult> UpdateStateChanged;

    public void TriggerVersionUpdate(string clientUpdateUrl, bool forceClientUpdate)
    {
        lock (_lock)
        {
            if (_handledUrl == clientUpdateUrl)
            {
                return;
            }

            _handledUrl = clientUpdateUrl;
        }

        Report(clientUpdateUrl, forceClientUpdate);
        if (forceClientUpdate)
        {
            _ = DownloadAsync(clientUpdateUrl);
        }
    }

    private async Task DownloadAsync(string url)
    {
        string path;
        try
        {
            var uri = new Uri(url);
            var fileName = Path.GetFileName(uri.LocalPath);
            path = Path.Combine(_downloadFolder, string.IsNullOrEmpty(fileName) ? "client-update" : fileName);
            Directory.CreateDirectory(_downloadFolder);
            await using var source = await HttpClient.GetStreamAsync(uri);
            await using var target = File.Create(path);
            await source.CopyToAsync(target);
        }
        catch (Exception e)
        {
            Log.Warn($"Client update download from '{url}' failed: {e.Message}");
            lock (_lock)
            {
                _handledUrl = null;
            }

            Report(url, false);
            return;
        }

        Log.Info($"Client update downloaded to '{path}'.");
        Report(new Uri(path).AbsoluteUri, false);
    }

    private void Report(string updateLink, bool isDownloading) =>
        UpdateStateChanged?.Invoke(new UpdateClientResult { UpdateLink = updateLink, IsDownloading = isDownloading });
}
