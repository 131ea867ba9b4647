using Shared.Client.App.Interfaces;

namespace Shared.Client.App;

/// <summary>
/// Linux: the service runs unless paused. Sign-in pages open in the user's own browser, so the
/// service holds no cookies of them.
/// </summary>
public class LinuxPlatformTools : IPlatformTools
{
    private volatile bool _paused;

    public bool ShouldIBeRunning => !_paused;

    public bool Pause
    {
        set => _paused = value;
    }

    public void ClearCookies()
    {
    }
}
