using Shared.Debug;

namespace Shared.Utility.Types;

/// <summary>
/// The operating system's proxy settings.
/// </summary>
public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    public OsHttpProxy HttpProxy { get; set; } = new();

    /// <summary>
    /// How many proxies are configured (PAC and HTTP proxy).
    /// </summary>
    public int TotalProxies { get; set; }

    /// <summary>
    /// Hosts that bypass the proxy, ';'-separated; "&lt;local&gt;" stands for local names.
    /// </summary>
    public string ProxyOverride { get; set; }

    /// <summary>
    /// The PAC script at AutoConfigUrl (http(s) or file), or "" when there is none or it cannot
    /// be read.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            var uri = new Uri(AutoConfigUrl);
            if (uri.IsFile)
            {
                return File.ReadAllText(uri.LocalPath);
            }

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return client.GetStringAsync(uri).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is UriFormatException or IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Log.Warn($"Cannot read the PAC script at '{AutoConfigUrl}': {e.Message}");
            return "";
        }
    }
}
