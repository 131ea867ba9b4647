/*
 * Signs in with either the credentials kept in secure storage for the current profile or a typed
 * username and password. The input is checked for empty values, put on the session's credential
 * provider and sent through the base LoginAsync. Only once the controller accepts them, ending in
 * LoggingIn or OnBoardingOtp, are they stored or removed according to the KeepMeSignedIn policy.
 * Errors return to the form with stored credentials switched off.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Sign-in with username and password, or with the credentials stored for the profile. Remembered credentials
/// are stored after the controller accepted them, unless the KeepMeSignedIn policy forbids it (or forces it).
/// </summary>
public class CredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
    private readonly CredentialProvider _credentialProvider;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;

    public CredentialsLoginHandler(LoginHandlerContext context) : base(context)
    {
        _credentialProvider = (CredentialProvider)context.LoginData.IdentityProvider;
        _secureStorage = context.SecureStorage;
        _settingsManager = context.SettingsManager;
    }

    /// <summary>
    /// This is read from secure storage on every access, keyed by the current profile, so a removal
    /// is seen at once.
    /// </summary>
    private Credentials? StoredCredentials => _secureStorage.FetchCredentials(_settingsManager.Profile);

    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && StoredCredentials != null;

    protected override void DefaultActionData(CredentialsLoginAction action)
    {
        var stored = StoredCredentials;
        // The prefill prefers the stored username, else the one last put on the provider. The
        // password never carries over.
        action.Username = stored?.Username ?? _credentialProvider.Credentials?.Username;
        action.UseStoredCredentials = stored != null;
        action.RememberMe = stored != null;
        action.Password = null;
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
    }

    protected override void HandleCancel(CredentialsLoginAction action)
    {
        RequestNewInput(action);
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        // Stored credentials count only when the form still asks for them and storage still has
        // them. Otherwise the typed pair is used.
        var stored = action.UseStoredCredentials ? StoredCredentials : null;
        var credentials = stored ?? new Credentials { Username = action.Username, Password = action.Password?.ToUnsecureString() };
        action.Password = null;
        // Example: a blank username or password shows InvalidPassword without contacting the
        // controller.
        if (string.IsNullOrEmpty(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidPassword);
            RequestNewInput(action);
            return;
        }

        // These are set before LoginAsync, which sends them through LoginData.IdentityProvider,
        // the same object.
        _credentialProvider.Credentials = credentials;
        _credentialProvider.RememberMe = action.RememberMe;
        try
        {
            await LoginAsync();
            // Storing only after acceptance keeps rejected credentials out of storage.
            Remember(action, credentials);
            Finish(LoginState.LoggingIn);
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                // On-boarding also counts as acceptance, but Remember runs only after the seed was
                // fetched.
                Remember(action, credentials);
                Finish(LoginState.OnBoardingOtp);
            }
            catch (ErrorMessageException ex)
            {
                ShowError(action, ex.ErrorMessage);
            }
        }
        catch (IOErrorMessageException e) when (AutoLoginOngoing)
        {
            action.ErrorMessage = e.ErrorMessage;
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
            throw;
        }
        catch (ErrorMessageException e)
        {
            ShowError(action, e.ErrorMessage);
        }
    }

    private void ShowError(CredentialsLoginAction action, ErrorMessage errorMessage)
    {
        action.ErrorMessage = errorMessage;
        // Stored credentials are switched off so that the next attempt uses what the user types.
        action.UseStoredCredentials = false;
        RequestNewInput(action);
    }

    /// <summary>
    /// The policy arrives with the entitlements, so it is known once the controller accepted the credentials.
    /// </summary>
    private void Remember(CredentialsLoginAction action, Credentials credentials)
    {
        // Example: Enabled stores the credentials even when the box is unticked, and Disabled
        // removes them even when it is ticked. With no policy, the user's choice decides.
        var keep = LoginData.ForceKeepMeSignedIn switch
        {
            Toggle.Enabled => true,
            Toggle.Disabled => false,
            _ => action.RememberMe
        };
        _credentialProvider.RememberMe = keep;
        if (keep)
        {
            _secureStorage.StoreCredentials(_settingsManager.Profile, credentials);
        }
        else
        {
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
        }
    }
}
