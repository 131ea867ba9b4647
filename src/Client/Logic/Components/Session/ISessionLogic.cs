using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One profile's session, as the session collection, the status provider and idle logic use it.
/// </summary>
public interface ISessionLogic : IDisposable
{
    ConnectionStatus ConnectionStatus { get; }
    IActionCenter ActionCenter { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    bool IsSuspended { get; }
    Profile Profile { get; }
    DateTimeOffset UnavailableAt { get; set; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }

    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool byPolicy = false);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);
    void PortalBannerShown();
    void ResetAllSitesDownTimeStamp();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    void AbortPendingUserActions(Type type);
    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);

    /// <summary>
    /// True when reachable, false when not (or cancelled), null on a local network problem.
    /// </summary>
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);

    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void LogExtraInfo(string systemTempDir);
}
