/*
 * Produces a LoginLogic for each session, and shares one LoginHandlerContext between its two
 * handler builders. Handlers are passed as lambdas, so a handler is made only when LoginLogic
 * invokes one. The regular handler is chosen by the identity provider's type, and the OTP handler
 * covers on-boarding.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes a session's LoginLogic, with the login handler that fits the identity provider.
/// </summary>
public class LoginLogicFactory
{
    private readonly IActionCenter _actionCenter;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly AppSettings _appSettings;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly ProviderHandlerFactory _providerHandlerFactory;

    public LoginLogicFactory(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi, AppSettings appSettings,
        ISecureStorage secureStorage, ISettingsManager settingsManager, ProviderHandlerFactory providerHandlerFactory)
    {
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
        _appSettings = appSettings;
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _providerHandlerFactory = providerHandlerFactory;
    }

    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        var context = new LoginHandlerContext(_actionCenter, loginData, _appSettings, _controllerLoginApi, _secureStorage,
            _settingsManager, _providerHandlerFactory);
        // Each invocation of these lambdas makes a new handler, but every handler uses the same
        // context built above.
        return new LoginLogic(loginData, _controllerLoginApi, () => CreateLoginHandler(context),
            () => new OnBoardingOtpLoginHandler(context), shouldAutoLogin, isSso);
    }

    /// <summary>
    /// Cases are tried in order and the first matching type wins. A provider of none of the three
    /// types, or a null provider, falls back to the credentials handler.
    /// </summary>
    private static ILoginHandler CreateLoginHandler(LoginHandlerContext context) => context.LoginData.IdentityProvider switch
    {
        SamlProvider => new ConnectSamlLoginHandler(context),
        OidcProvider => new ConnectOidcLoginHandler(context),
        CertificateProvider => new CertificateLoginHandler(context),
        _ => new CredentialsLoginHandler(context)
    };
}
