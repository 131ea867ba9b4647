using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Carries StatusProvider's events to one UI as JSON-RPC notifications: currentState (the
/// CurrentStateContract), samlLink (url; only links for this UI or for any), weblink (url),
/// storedSettings (blob) and shutdown.
/// </summary>
public class EmpowerNotifications : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly JsonRpc _rpc;
    private readonly Guid _liveAppInstance;

    public EmpowerNotifications(StatusProvider statusProvider, JsonRpc rpc, Guid liveAppInstance)
    {
        _statusProvider = statusProvider;
        _rpc = rpc;
        _liveAppInstance = liveAppInstance;
        statusProvider.OnSendCurrentState += SendCurrentState;
        statusProvider.OnSendSamlLink += SendSamlLink;
        statusProvider.OnSendWeblink += SendWeblink;
        statusProvider.OnSendStoredSettings += SendStoredSettings;
        statusProvider.OnShutdown += SendShutdown;
    }

    public void Dispose()
    {
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnShutdown -= SendShutdown;
    }

    private void SendCurrentState() => Notify("currentState", () => CurrentStateContract.From(_statusProvider));

    private void SendSamlLink(string url, Guid? instance)
    {
        if (instance == null || instance == _liveAppInstance)
        {
            Notify("samlLink", () => url);
        }
    }

    private void SendWeblink(string url) => Notify("weblink", () => url);

    private void SendStoredSettings(string? blob) => Notify("storedSettings", () => blob);

    private void SendShutdown() => Notify("shutdown", null);

    /// <summary>
    /// The logic raises these events on its own thread: a failure here is logged and not thrown back.
    /// </summary>
    private void Notify(string method, Func<object?>? argument)
    {
        try
        {
            var task = argument == null ? _rpc.NotifyAsync(method) : _rpc.NotifyAsync(method, argument());
            task.ContinueWith(t => Log.Debug($"Notification {method} not sent: {t.Exception?.InnerException?.Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception e)
        {
            Log.Warn($"Notification {method} failed: {e.Message}");
        }
    }
}
