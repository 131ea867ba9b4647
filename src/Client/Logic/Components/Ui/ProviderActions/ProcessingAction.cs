using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of the login actions: the UI fills them in and submits; Processing shows that the answer is being checked.
/// </summary>
public abstract class ProcessingAction : IAction
{
    public bool Processing { get; set; }

    public ErrorMessage? ErrorMessage { get; set; }

    /// <summary>
    /// Shown once with the login form after a logout that had a reason.
    /// </summary>
    public ErrorMessage? LogoutErrorMessage { get; set; }

    public event Action? OnUserInput;
    public event Action? OnCancel;

    public void Submit() => OnUserInput?.Invoke();

    public void SubmitWithProcessing()
    {
        Processing = true;
        Submit();
    }

    public void Cancel() => OnCancel?.Invoke();

    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
        LogoutErrorMessage = null;
    }
}
