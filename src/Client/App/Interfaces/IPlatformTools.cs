namespace Shared.Client.App.Interfaces;

/// <summary>
/// What differs between the platforms the service runs on.
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// False while the connected components should stand still, e.g. while paused.
    /// </summary>
    bool ShouldIBeRunning { get; }

    bool Pause { set; }

    /// <summary>
    /// Drops the cookies identity provider pages left behind.
    /// </summary>
    void ClearCookies();
}
