/*
 * Runs an OIDC login on top of the ConnectLoginHandler base. Each pass of HandleInputAsync first
 * loads provider details if needed, then does one of three things: it forwards a Retry to a
 * provider handler that is already open, starts a new token renewal through a ProviderHandler from
 * the factory, or tears that handler down after it has reported back. The handler reports back
 * through the HandleHandlerInput callback, which completes the base task with NeedsProcessing, so
 * the caller's next ProcessAsync re-enters HandleInputAsync and ValidateLoginAsync logs in with
 * the new tokens. The four mutable fields carry this state between passes, and CleanUp resets the
 * handler and _tryProviderLogin whenever the base Finish ends the login.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler {
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction> {
        private readonly ISecureStorage _secureStorage;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly OidcProvider _oidcProvider;

        /// <summary>
        /// Exists from the moment a new attempt creates it until a cancel, an error, an immediate
        /// renewal, the provider callback or Finish releases it; together with LoginInProgress it
        /// routes a later pass into the retry branch.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set only by HandleHandlerInput. While it is true, cancels are ignored and a pass whose
        /// validation fails ends in the cleanup branch.
        /// </summary>
        private bool _tryProviderLogin;
        /// <summary>
        /// Keeps a switch-user request after the action's own flag is cleared, and is passed to
        /// every later RenewToken and Retry call.
        /// </summary>
        private bool _switchUser;
        /// <summary>
        /// True from the start of a renewal until about one second later, or until an immediate
        /// renewal succeeds. A Retry pressed in that window skips the retry branch, and because a
        /// handler exists it also skips a new attempt, so it only runs the validation check.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(LoginHandlerContext context) : base(context) {
            _secureStorage = context.SecureStorage;
            _providerHandlerFactory = context.ProviderHandlerFactory;
            _oidcProvider = (OidcProvider) context.LoginData.IdentityProvider;
        }

        protected override void HandleCancel(ExternalLoginAction action) {
            // Only a cancel while the provider is open and hasn't reported back closes it; after
            // the callback, the next processing pass does the cleanup instead.
            if (!_tryProviderLogin && action.LoginInProgress) {
                // User has provided input and cancelled to get out of login screen while idp in progress -> kill idp.
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action) {
            try {
                // The stored value is JSON kept per provider name. A null result from
                // CreateFromJson clears Username and RefreshToken through the ?. operators.
                var refreshTokenData = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_oidcProvider.Name));
                action.Username = refreshTokenData?.Username;
                action.Provider = _oidcProvider.Name;
                _oidcProvider.RefreshToken = refreshTokenData?.RefreshToken;
            } catch (FormatException) {
                // The parse failure skips the assignments after it, so Username, Provider and
                // RefreshToken are all left unset by this call.
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        }

        /// <summary>
        /// Called from the base Finish, so every ending state releases an open provider handler and
        /// drops a pending provider result.
        /// </summary>
        protected override void CleanUp(ExternalLoginAction action) {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) {
            // Auto login needs both the caller's permission and the AutoSaml app setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override void RemoveErrorMessages(ExternalLoginAction action) {
            // ignored
        }

        /// <summary>
        /// Requests input with authenticating set, which the base lets through even while auto
        /// login suppresses plain prompts. Every caller rethrows afterwards.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action) {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action) {
            try {
                // Details are fetched only while no tokens are held. Outside auto login, an
                // IOErrorMessageException does not return: it falls through with its message set.
                // ValidateLoginAsync then returns false because the tokens are still missing, so
                // with no handler open the new-attempt branch sees the error and prompts again.
                if (!_oidcProvider.HasTokens) {
                    var externalProvider = FetchProviderDetails();
                    _oidcProvider.UpdateDetails(externalProvider);
                }
            } catch (IOErrorMessageException e) {
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing) {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            } catch (ErrorMessageException e) {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
                return;
            } catch (Exception e) {
                Log.Warn("Failed to download additional provider details: '" + e.Message + "'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                // User has reopened the OIDC window. Let him go back and retry.
                RequestNewInput(action);
                return;
            }

            // Clears the remembered account in memory and in secure storage before any renewal.
            // The action flag is used up here and kept in _switchUser.
            if (action.SwitchUser) {
                _oidcProvider.RefreshToken = null;
                action.Username = null;
                _secureStorage.RemoveOidcRefreshToken(_oidcProvider.Name);
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // The prompt is requested again before Retry is called, and a failing Retry only
            // updates the message; the open handler is kept either way.
            if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin) {
                // User has pressed Retry while idp in progress -> show new credentials but do not kill any process!!
                RequestNewInput(action);
                try {
                    ((OidcHandler) _providerHandler).Retry(_switchUser, action.LiveAppInstance);
                } catch (ErrorMessageException e) {
                    // OIDC user cancellation can land us here.
                    Log.Warn("OIDC retry failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }

                // Do not proceed. Wait for OIDC end user to process/cancel the retry request.
                return;
            }

            // Every pass that reaches here runs validation first, even with a handler open. A new
            // attempt starts only when validation fails, the provider hasn't reported back and no
            // handler exists.
            Log.Debug($"providerHandler is null: {_providerHandler == null}");
            // The idp is not open, user hit a physical button or input is initial auto login. 
            if ((await ValidateLoginAsync(action)) == false && !_tryProviderLogin && _providerHandler == null) {
                // This is a new login attempt
                if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing) {
                    // Outside auto login, an error left by the detail fetch or by validation is
                    // shown instead of opening the provider. During auto login the provider is
                    // opened anyway.
                    RequestNewInput(action);
                    return;
                }
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_oidcProvider);
                try {
                    // block retry to prevent user from hitting too soon then the token is valid
                    _blockRetry = true;
                    // If RenewToken returns true, the handler is released and the login is
                    // validated at once. If it returns false, the handler stays open with
                    // LoginInProgress true, and HandleHandlerInput is how it re-enters this flow.
                    if (_providerHandler.RenewToken(() => { HandleHandlerInput(action); }, action.LiveAppInstance, _switchUser, AutoLoginOngoing)) {
                        // Token renewal did succeed!
                        _blockRetry = false;
                        CleanProviderHandler();
                        // Verify the login from the token.
                        if (await ValidateLoginAsync(action)) {
                            // Everything good...
                            return;
                        }
                        // Throw error to the user but do not kill the idp.
                        action.LoginInProgress = false;
                    }

                    // Not awaited: a thread-pool continuation clears _blockRetry about 1000 ms
                    // later, even if the login has finished in the meantime.
                    Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

                    // Without a refresh token, for example after a switch-user request, the shown
                    // username is cleared.
                    if (string.IsNullOrEmpty(_oidcProvider.RefreshToken)) {
                        action.Username = null;
                    }
                } catch (IOErrorMessageException e) {
                    // Outside auto login, the attempt is reset completely so the next input starts
                    // a fresh one. During auto login the exception is rethrown and the handler is
                    // left in place.
                    Log.Warn("OIDC login failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing) {
                        HandleExceptionsThatCanBeRetried(action);
                        throw;
                    }
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                } catch (ErrorMessageException e) {
                    Log.Warn("OIDC login failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }

                // Every attempt path that doesn't return or rethrow ends here; during auto login
                // the base drops this plain request.
                RequestNewInput(action);
            } else if (_tryProviderLogin) {
                // User has provided input or cancelled to get the IdP process ended. Cleanup the handler.
                action.LoginInProgress = false;
                // Runs only when validation failed after the provider reported back, because a
                // successful validation calls Finish, whose CleanUp clears _tryProviderLogin
                // first. If validation left no message, a default one is supplied.
                action.Username = null;
                _tryProviderLogin = false;
                if (!action.ErrorMessage.HasError()) {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _oidcProvider.DiscardToken(false);
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Callback given to RenewToken. It releases the handler, requests an authenticating prompt
        /// and completes the base task with NeedsProcessing, so the caller's ProcessAsync runs
        /// HandleInputAsync again.
        /// </summary>
        private void HandleHandlerInput(ExternalLoginAction action) {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler() {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true only after Finish was called, with LoggingIn or OnBoardingOtp. A false
        /// result means the caller must continue, usually with action.ErrorMessage set; with no
        /// tokens it returns false and sends no request.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action) {
            ErrorMessage errorViewModel;
            if (_oidcProvider.HasTokens == false) {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }

            try {
                await LoginAsync();
                Finish(LoginState.LoggingIn); // Skip this state, we know login works.
                return true;
            } catch (OnBoardingOtpException onBoardingOtpException) {
                // The OTP message is kept even if the steps below fail.
                LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;

                try {
                    // When the controller reports a username that the provider lacks, it is copied
                    // over and the whole validation runs again with it before any OTP seed is
                    // created.
                    if (!String.IsNullOrEmpty(onBoardingOtpException.Username) && String.IsNullOrEmpty(_oidcProvider.Username)) {
                        Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        _oidcProvider.Username = onBoardingOtpException.Username;
                        return await ValidateLoginAsync(action);
                    }

                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                } catch (ErrorMessageException e) {
                    errorViewModel = e.ErrorMessage;
                }
            } catch (IOErrorMessageException e) {
                // During auto login the error is also rethrown after an authenticating prompt, so
                // it escapes HandleInputAsync and AutoLoginAsync.
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing) {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }

                return false;
            } catch (ErrorMessageException e) {
                errorViewModel = e.ErrorMessage;
            }

            action.ErrorMessage = errorViewModel;
            return false;
        }
    }
}
