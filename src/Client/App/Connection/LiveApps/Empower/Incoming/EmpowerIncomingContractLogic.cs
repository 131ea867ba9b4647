using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's requests against the StatusProvider. A contract logic that fails gives the UI a failed
/// ContractResult with the error, not an RPC error.
/// </summary>
public class EmpowerIncomingContractLogic
{
    private readonly StatusProvider _statusProvider;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public object ContractResponse<TContract>(ContractLogic<TContract> logic)
    {
        try
        {
            return logic.Execute(_statusProvider);
        }
        catch (Exception e)
        {
            Log.Warn($"{logic.GetType().Name} failed: {e.Message}");
            return ContractResult.Failed(e is ErrorMessageException errorMessage ? errorMessage.ErrorMessage.Message : e.Message);
        }
    }

    /// <summary>
    /// The user's sign-out keeps the stored credentials only when the settings say to keep them.
    /// </summary>
    public void Logout() => _statusProvider.Logout(!_statusProvider.AppSettings.KeepCredentials);

    public Task SuspendAsync() => _statusProvider.SuspendAsync();

    public void Resume() => _statusProvider.Resume();

    public void Shutdown() => _statusProvider.Shutdown();
}
