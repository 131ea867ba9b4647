using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Drives one session's sign-in, one tick at a time. Handler work runs on the thread pool and ProcessAsync never
/// awaits a task that waits for the user: it keeps the task and looks at it again on the next tick. It returns
/// true once a handler has finished with LoggingIn, i.e. claims token, entitlements and VPN certificate are in.
/// </summary>
public class LoginLogic : IDisposable
{
    private static readonly TimePassed AutoLoginRetryInterval = (TimePassed)10d;

    private readonly LoginData _loginData;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly Func<ILoginHandler> _createLoginHandler;
    private readonly Func<ILoginHandler> _createOnBoardingOtpHandler;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly bool _isSso;
    private readonly RetryTimer _autoLoginRetryTimer = new(AutoLoginRetryInterval);

    private LoginState _state = LoginState.Setup;
    private ILoginHandler? _handler;
    private Task<LoginHandlerResult>? _pending;
    private bool _autoLoginAllowed = true;
    private bool _retryAutoLogin;
    private bool _removeCredentials;
    private ErrorMessage? _logoutErrorMessage;

    public LoginLogic(LoginData loginData, IControllerLoginApi controllerLoginApi, Func<ILoginHandler> createLoginHandler,
        Func<ILoginHandler> createOnBoardingOtpHandler, Func<bool> shouldAutoLogin, bool isSso)
    {
        _loginData = loginData;
        _controllerLoginApi = controllerLoginApi;
        _createLoginHandler = createLoginHandler;
        _createOnBoardingOtpHandler = createOnBoardingOtpHandler;
        _shouldAutoLogin = shouldAutoLogin;
        _isSso = isSso;
    }

    public async Task<bool> ProcessAsync(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        // The logout reason is kept until a login form shows it.
        _logoutErrorMessage = logoutErrorMessage ?? _logoutErrorMessage;
        _removeCredentials = removeCredentials;

        if (_pending == null)
        {
            if (_state == LoginState.Setup)
            {
                StartLogin(null);
            }
        }
        else if (!_pending.IsCompleted)
        {
            // After auto login failed on I/O, the form is shown and auto login tried again later.
            if (_retryAutoLogin && _autoLoginRetryTimer.HasTimedOut(currentTime))
            {
                _retryAutoLogin = false;
                _autoLoginAllowed = true;
                StartLogin(null);
            }
        }
        else
        {
            var pending = _pending;
            _pending = null;
            await HandleResultAsync(pending, currentTime);
        }

        return _state == LoginState.LoggingIn;
    }

    /// <summary>
    /// Drops the handler and its UI request and starts over. The object stays usable.
    /// </summary>
    public void Dispose()
    {
        _pending = null;
        _state = LoginState.Setup;
        _autoLoginAllowed = true;
        _retryAutoLogin = false;
        DisposeHandler();
    }

    private async Task HandleResultAsync(Task<LoginHandlerResult> pending, Time currentTime)
    {
        _retryAutoLogin = false;
        LoginHandlerResult result;
        try
        {
            result = await pending;
        }
        catch (AutoLoginFailedException e)
        {
            Log.Warn("Automatic sign-in failed: " + e.Message);
            StartLogin(e.ErrorMessage);
            _retryAutoLogin = true;
            _autoLoginRetryTimer.RestartTimer(currentTime);
            return;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (ErrorMessageException e)
        {
            StartLogin(e.ErrorMessage);
            return;
        }
        catch (Exception e)
        {
            Log.Error("Sign-in failed: " + e);
            StartLogin(new ErrorMessage(DisplayMessages.InternalError));
            return;
        }

        Log.Debug($"Sign-in step finished with '{result.LoginState}'.");
        switch (result.LoginState)
        {
            case LoginState.NeedsProcessing:
                var handler = _handler;
                _state = LoginState.NeedsProcessing;
                _pending = Task.Run(async () =>
                {
                    var setupError = InitializeController();
                    if (setupError != null)
                    {
                        throw new ErrorMessageException(setupError.Message, setupError.Code);
                    }

                    return await handler.ProcessAsync();
                });
                break;
            case LoginState.LoggingIn:
                _state = LoginState.LoggingIn;
                DisposeHandler();
                break;
            case LoginState.OnBoardingOtp:
                DisposeHandler();
                _state = LoginState.OnBoardingOtp;
                _handler = _createOnBoardingOtpHandler();
                _pending = _handler.StartAsync();
                break;
            default:
                StartLogin(result.ErrorMessage);
                break;
        }
    }

    /// <summary>
    /// Starts a fresh login handler once the controller is initialised: silently when auto login is allowed
    /// (once per sign-in, and again after an I/O failure), else with the form and the error.
    /// </summary>
    private void StartLogin(ErrorMessage? errorMessage)
    {
        DisposeHandler();
        var handler = _createLoginHandler();
        _handler = handler;
        _state = LoginState.Login;

        var autoLogin = _autoLoginAllowed && !_removeCredentials && (_isSso || _shouldAutoLogin());
        _autoLoginAllowed = false;
        var logoutErrorMessage = _logoutErrorMessage;
        _logoutErrorMessage = null;

        _pending = Task.Run(async () =>
        {
            var setupError = InitializeController();
            if (setupError == null && autoLogin)
            {
                try
                {
                    var (success, loginResult) = await handler.AutoLoginAsync(true);
                    if (success)
                    {
                        return loginResult;
                    }

                    errorMessage = loginResult?.ErrorMessage ?? errorMessage;
                }
                catch (IOErrorMessageException e)
                {
                    throw new AutoLoginFailedException(e.ErrorMessage);
                }
            }

            return await handler.StartAsync(setupError ?? errorMessage, logoutErrorMessage);
        });
    }

    /// <summary>
    /// Returns the error when the controller cannot be initialised. Checked before every attempt, because a
    /// reachability probe may have cleaned the controller API up.
    /// </summary>
    private ErrorMessage? InitializeController()
    {
        if (_controllerLoginApi.IsControllerInitialized())
        {
            return null;
        }

        try
        {
            _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null, _loginData.IdentityProvider.Name,
                null, out _, out _, out _);
            return null;
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"Controller '{_loginData.ControllerUrl}' could not be initialised: {e.Message}");
            return e.ErrorMessage;
        }
    }

    private void DisposeHandler()
    {
        var handler = _handler;
        _handler = null;
        handler?.Dispose();
    }

    private sealed class AutoLoginFailedException : Exception
    {
        public AutoLoginFailedException(ErrorMessage errorMessage) : base(errorMessage.Message)
        {
            ErrorMessage = errorMessage;
        }

        public ErrorMessage ErrorMessage { get; }
    }
}
