using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One endpoint's job on its contract, done through the StatusProvider. The UI gets Result back (a success unless
/// the job sets another); a job that cannot be done throws, and the UI gets the error.
/// </summary>
public abstract class ContractLogic<TContract>(TContract contract)
{
    private static readonly TimeSpan SetupTimeout = TimeSpan.FromSeconds(60);

    protected TContract Contract { get; } = contract;

    protected StatusProvider StatusProvider { get; private set; }

    protected object Result { get; set; } = ContractResult.Succeeded;

    public object Execute(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
        Run();
        return Result;
    }

    protected abstract void Run();

    protected T PendingAction<T>() where T : class =>
        StatusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault()
        ?? throw new ErrorMessageException($"No pending {typeof(T).Name}.");

    /// <summary>
    /// Fills in the pending login action of that kind and submits it to its login step (not back to the form).
    /// </summary>
    protected void SubmitLogin<T>(Action<T>? fill = null) where T : LoginAction
    {
        var action = PendingAction<T>();
        fill?.Invoke(action);
        action.SubmitWithLinks();
    }

    protected T FindUserAction<T>(string? id) where T : class, IUserAction =>
        StatusProvider.GetUserActionFromId(id) as T ?? throw new ErrorMessageException($"No pending {typeof(T).Name} '{id}'.");

    /// <summary>
    /// Fills in the user action with that id and submits the answer.
    /// </summary>
    protected void Answer<T>(string? id, Action<T>? fill = null) where T : class, IUserAction
    {
        var action = FindUserAction<T>(id);
        fill?.Invoke(action);
        action.Submit();
    }

    protected Profile FindProfile(string id) =>
        StatusProvider.SetupLogic.ListProfiles().FirstOrDefault(profile => profile.ExtractedId == id)
        ?? throw new ErrorMessageException($"No profile '{id}'.");

    /// <summary>
    /// Waits until SetupLogic.Process has run the queued change, and throws its error.
    /// </summary>
    protected static void WaitForSetup(Action<Action> onCompleted, Action getResult)
    {
        var processed = new TaskCompletionSource();
        // Registered off the RPC's synchronization context, so the setup thread completes it directly.
        Task.Run(() => onCompleted(() => processed.TrySetResult())).Wait();
        if (!processed.Task.Wait(SetupTimeout))
        {
            throw new TimeoutException("The setup did not take the change in time.");
        }

        getResult();
    }
}
