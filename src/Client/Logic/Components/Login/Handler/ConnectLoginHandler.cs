using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// A login step that signs in at the controller with the session's identity provider.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly IControllerLoginApi _controllerLoginApi;

    protected ConnectLoginHandler(LoginHandlerContext context) : base(context.ActionCenter)
    {
        _controllerLoginApi = context.ControllerLoginApi;
        LoginData = context.LoginData;
        AppSettings = context.AppSettings;
    }

    protected LoginData LoginData { get; }

    protected AppSettings AppSettings { get; }

    protected ProviderNameObject FetchProviderDetails() =>
        _controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);

    /// <summary>
    /// Claims token, entitlements and VPN certificate; throws OnBoardingOtpException when a second factor must be
    /// enrolled first.
    /// </summary>
    protected Task LoginAsync() => _controllerLoginApi.LoginAsync(LoginData, new AuthenticationDisplayMessages());

    protected IOtpSeed InitializeOnBoardingOtpSeed() => _controllerLoginApi.InitializeOnBoardingOtpSeed();

    protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled) =>
        _controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);
}
