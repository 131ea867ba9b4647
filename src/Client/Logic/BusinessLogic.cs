using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;

namespace Shared.Client.Logic;

/// <summary>
/// The service's loop: setup changes, then the sessions, about ten times a second until Shutdown.
/// </summary>
public class BusinessLogic : IDisposable
{
    private const int PauseMs = 100;

    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly bool _waitForReady;
    private readonly CancellationTokenSource _shutdown = new();

    public BusinessLogic(SetupLogic setupLogic, SessionCollectionLogic sessionCollectionLogic, bool waitForReady)
    {
        _setupLogic = setupLogic;
        _sessionCollectionLogic = sessionCollectionLogic;
        _waitForReady = waitForReady;
    }

    /// <summary>
    /// Loads the stored setup first when asked, so the UI finds the profiles; never waits for the UI.
    /// </summary>
    public Task WaitForReady()
    {
        if (_waitForReady)
        {
            _setupLogic.Process(Time.GetTimeInSecondsSinceStart());
        }

        return Task.CompletedTask;
    }

    public async Task StartAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            var now = Time.GetTimeInSecondsSinceStart();
            _setupLogic.Process(now);
            await _sessionCollectionLogic.ProcessAsync(now);
            await Task.WhenAny(Task.Delay(PauseMs, _shutdown.Token));
        }

        Log.Info("Business logic stopped.");
    }

    public void Shutdown() => _shutdown.Cancel();

    public void Dispose()
    {
        Shutdown();
        _sessionCollectionLogic.Dispose();
    }
}
