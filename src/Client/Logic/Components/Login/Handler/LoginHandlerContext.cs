/*
 * Bundles the per-session dependencies handed to each login handler's constructor.
 * ConnectLoginHandler takes the action center, controller API, LoginData and AppSettings from it.
 * The certificate and credentials handlers cast LoginData.IdentityProvider, and the credentials
 * handler also uses secure storage and the settings manager.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// What the login handlers of one session work with.
/// </summary>
public class LoginHandlerContext
{
    public LoginHandlerContext(IActionCenter actionCenter, LoginData loginData, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager,
        ProviderHandlerFactory providerHandlerFactory)
    {
        ActionCenter = actionCenter;
        LoginData = loginData;
        AppSettings = appSettings;
        ControllerLoginApi = controllerLoginApi;
        SecureStorage = secureStorage;
        SettingsManager = settingsManager;
        ProviderHandlerFactory = providerHandlerFactory;
    }

    public IActionCenter ActionCenter { get; }
    /// <summary>
    /// The handlers share this object: one writes provider data, the OTP message and the seed, and
    /// the next handler reads them.
    /// </summary>
    public LoginData LoginData { get; }
    public AppSettings AppSettings { get; }
    public IControllerLoginApi ControllerLoginApi { get; }
    public ISecureStorage SecureStorage { get; }
    public ISettingsManager SettingsManager { get; }
    public ProviderHandlerFactory ProviderHandlerFactory { get; }
}
