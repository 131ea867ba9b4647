/*
 * Runs a SAML login with the same pass structure as the base handler's processing loop.
 * HandleInputAsync loads the redirect URL while no token is held. It then forwards a Retry to an
 * open SamlHandler, starts a token renewal through a ProviderHandler from the factory, or cleans
 * up after the provider has reported back. The callback HandleSamlHandlerInput sets
 * _tryProviderLogin and completes the base task with NeedsProcessing, so the next ProcessAsync
 * pass validates the login. Validation is tried before the provider is opened, and an HTTP See
 * Other reply counts as not yet logged in rather than as an error.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler {
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction> {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _samlProvider;

        /// <summary>
        /// While this handler exists, LoginInProgress is set and the provider hasn't reported back,
        /// a pass goes to the retry branch and no new attempt is started.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set only by the provider callback and cleared by CleanUp or the cleanup branch; if
        /// validation fails, it sends the next pass to that branch.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(LoginHandlerContext context) : base(context) {
            _providerHandlerFactory = context.ProviderHandlerFactory;
            _samlProvider = (SamlProvider) context.LoginData.IdentityProvider;
        }


        /// <summary>
        /// Only a cancel while the provider is open and hasn't reported back closes it.
        /// </summary>
        protected override void HandleCancel(ExternalLoginAction action) {
            if (!_tryProviderLogin && action.LoginInProgress) {
                // User has provided input and cancelled to get out of login screen while idp in progress -> kill idp.
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action) {
            // Nothing is restored from storage; only the provider name is set.
            action.Provider = _samlProvider.Name;
        }

        /// <summary>
        /// Called from the base Finish; releases an open handler and drops a pending provider
        /// result.
        /// </summary>
        protected override void CleanUp(ExternalLoginAction action) {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) {
            // Needs both the caller's permission and the AutoSaml app setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override void RemoveErrorMessages(ExternalLoginAction action) {
            // ignored
        }

        /// <summary>
        /// Lets an authenticating prompt through the base auto-login gate before the caller
        /// rethrows.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action) {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action) {
            try {
                // Outside auto login, an IOErrorMessageException falls through with its message
                // set. A See Other reply from validation leaves that message in place, so the
                // new-attempt branch prompts again instead of opening the provider.
                if (String.IsNullOrEmpty(_samlProvider.Token)) {
                    var externalProvider = FetchProviderDetails();
                    _samlProvider.RedirectUrl = externalProvider.RedirectUrl;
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
                Debug.Log.Warn("Failed to download additional provider details: '" + e.Message + "'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                // User has reopened the SAML window. Let him go back and retry.
                RequestNewInput(action);
                return;
            }

            // The prompt is requested again and the open SamlHandler is asked to retry with the
            // provider. Errors only update the message, and the handler stays open.
            if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin) {
                // User has pressed Retry while idp in progress -> show new credentials but do not kill any process!!
                RequestNewInput(action);
                try {
                    ((SamlHandler) _providerHandler).Retry(_samlProvider, action.LiveAppInstance);
                } catch (ErrorMessageException e) {
                    // SAML user cancellation can land us here.
                    Debug.Log.Warn("SAML retry failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }

                // Do not proceed. Wait for SAML end user to process/cancel the retry request.
                return;
            }

            // The idp is not open, user hit a physical button or input is initial auto login.
            if (_providerHandler == null && (await ValidateLoginAsync(action)) == false && !_tryProviderLogin) {
                // This is a new login attempt
                if (action.ErrorMessage.HasError()) {
                    // Login errors from the try above: display the error and then ask for new input.
                    // Without asking the user to re-attempt, the login process enters an endless loop.
                    RequestNewInput(action);
                    // This check ignores auto login. During auto login the base drops this plain
                    // request, so AutoLoginAsync finds the task incomplete and returns false with
                    // this error.
                    return;
                }

                // Reached only with no handler open, a failed validation that set no error (such
                // as a See Other reply on the first pass) and no provider result.
                action.LoginInProgress = true;
                // The retry branch later casts this handler to SamlHandler.
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_samlProvider);
                try {
                    // The return value is ignored and switch-user is always false. The outcome
                    // reaches this class only through the callback, and LoginInProgress stays true
                    // until then.
                    _providerHandler.RenewToken(() => { HandleSamlHandlerInput(action); }, action.LiveAppInstance, false, AutoLoginOngoing);
                } catch (IOErrorMessageException e) {
                    // During auto login the exception is rethrown after an authenticating prompt
                    // and the handler stays open. Otherwise the attempt is reset so the next input
                    // starts a new one.
                    Debug.Log.Warn("SAML login failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing) {
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, true);
                        throw;
                    }
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                } catch (ErrorMessageException e) {
                    Debug.Log.Warn("SAML login failed '" + e.Message + "'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }

                // Every attempt that didn't rethrow ends with a prompt request; the base drops it
                // during auto login.
                RequestNewInput(action);
            } else if (_tryProviderLogin) {
                // Reached only when validation failed after the provider reported back, since a
                // successful validation's Finish runs CleanUp, which clears _tryProviderLogin. If
                // no message was left, for example after a See Other reply, a default one is
                // supplied.
                action.LoginInProgress = false;
                _tryProviderLogin = false;
                if (!action.ErrorMessage.HasError()) {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _samlProvider.DiscardToken(false);
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Provider callback. It releases the handler, requests an authenticating prompt and
        /// completes the base task with NeedsProcessing, so the caller's next ProcessAsync
        /// validates the returned token.
        /// </summary>
        private void HandleSamlHandlerInput(ExternalLoginAction action) {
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
        /// Tries the login whether or not a token is held. A true result means Finish was called.
        /// Every false result sets action.ErrorMessage, except the one for See Other.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action) {
            ErrorMessage errorViewModel;
            try {
                await LoginAsync();
                Finish(LoginState.LoggingIn); // Skip this state, we know login works.
                return true;
            } catch (HttpSeeOtherException) {
                // Returning false without an error lets the new-attempt branch open the provider.
                return false;
            } catch (OnBoardingOtpException onBoardingOtpException) {
                LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;

                try {
                    // When the controller supplies a username that the token lacked, it is stored
                    // on the provider and validation runs again before any OTP seed is made.
                    if (!String.IsNullOrEmpty(onBoardingOtpException.Username) && String.IsNullOrEmpty(_samlProvider.Username)) {
                        Debug.Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _samlProvider.Username = onBoardingOtpException.Username;
                        return await ValidateLoginAsync(action);
                    }

                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                } catch (ErrorMessageException e) {
                    errorViewModel = e.ErrorMessage;
                }
            } catch (IOErrorMessageException e) {
                // Outside auto login, an I/O failure is reported like any other error instead of
                // being rethrown.
                if (AutoLoginOngoing) {
                    action.ErrorMessage = e.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }

                errorViewModel = e.ErrorMessage;
            } catch (ErrorMessageException e) {
                errorViewModel = e.ErrorMessage;
            }

            action.ErrorMessage = errorViewModel;
            return false;
        }
    }
}
