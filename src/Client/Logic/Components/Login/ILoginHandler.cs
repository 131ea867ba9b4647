using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One step of the sign-in that LoginLogic drives. The tasks complete with the next state, often only once the
/// user has answered.
/// </summary>
public interface ILoginHandler : IDisposable
{
    Task<(bool success, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync();

    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}
