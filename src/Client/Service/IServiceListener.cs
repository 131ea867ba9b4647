namespace Shared.Client.Service;

/// <summary>
/// Serves the UI; OnShutdown is raised when the UI asks the service to quit.
/// </summary>
public interface IServiceListener : IDisposable
{
    event Action OnShutdown;

    void Start();

    /// <summary>
    /// True when a connected UI answers within the timeout, or when none is connected and the
    /// listener is still bound.
    /// </summary>
    Task<bool> PingAsync(int timeoutMs);
}
