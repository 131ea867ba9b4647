namespace Shared.Utility.Types;

/// <summary>
/// The operating system's HTTP proxy.
/// </summary>
public class OsHttpProxy
{
    public bool IsEnabled { get; set; }

    public string Server { get; set; }

    public int Port { get; set; }
}
