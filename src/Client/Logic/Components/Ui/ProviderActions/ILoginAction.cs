using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// What a LoginHandler needs of the login action it drives.
/// </summary>
public interface ILoginAction : IAction
{
    ErrorMessage? ErrorMessage { get; set; }
    ErrorMessage? LogoutErrorMessage { get; set; }
    bool GoToLogin { get; }
    bool Authenticating { get; set; }

    event Action OnUserInput;
    event Action OnCancel;

    void RemoveErrorMessage();
}
