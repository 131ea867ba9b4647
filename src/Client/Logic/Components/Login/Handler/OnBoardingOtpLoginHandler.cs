/*
 * Runs the second-factor enrolment after a sign-in ended in OnBoardingOtp, reading the seed and
 * message that the previous handler left in LoginData. The form is filled according to the kind of
 * seed. Each input becomes an answer: a FIDO2 assertion, a push placeholder or the typed code,
 * which LoginWithOnBoardingOtpAsync uses to finish signing in. A cancel or a failed enrolment ends
 * back at Login; other errors return to the form.
 */
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Enrols the second factor the controller asked for at sign-in: a TOTP secret (text or QR), a RADIUS challenge,
/// a push approval or a FIDO2 key (through the FIDO2 authenticator), then finishes the sign-in with it.
/// </summary>
public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    /// <summary>
    /// The cancel check passed to LoginWithOnBoardingOtpAsync reads this flag. Once set, it is
    /// never cleared here.
    /// </summary>
    private bool _canceled;

    public OnBoardingOtpLoginHandler(LoginHandlerContext context) : base(context)
    {
    }

    /// <summary>
    /// This is read on each access, so a seed replaced after a RADIUS reinitialisation is used at
    /// once.
    /// </summary>
    private IOtpSeed? Seed => LoginData.OnBoardingOtpSeed;

    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override void DefaultActionData(OnBoardingOtpAction action)
    {
        action.Message = LoginData.OnBoardingOtpMessage;
        switch (Seed)
        {
            case SecretOtp secret:
                action.Secret = secret.Secret;
                action.Barcode = secret.Barcode;
                action.OtpAuthUrl = secret.OtpAuthUrl;
                action.InputType = secret.InputType;
                break;
            case RadiusChallenge radius:
                // A RADIUS response text replaces the general message when one is present.
                action.Message = radius.ResponseMessage ?? action.Message;
                action.InputType = radius.InputType;
                break;
            case PushOtp:
                action.Push = true;
                break;
            case FIDO2Otp:
                action.FIDO2 = true;
                break;
            case NoSeed noSeed:
                action.InputType = noSeed.InputType;
                break;
        }
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    /// <summary>
    /// Cancelling drops the enrolment and goes back to the login form.
    /// </summary>
    protected override void HandleCancel(OnBoardingOtpAction action)
    {
        // The flag is set before leaving, so a call that is still waiting sees the cancel.
        _canceled = true;
        Finish(LoginState.Login);
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        var otp = action.Otp;
        if (Seed is FIDO2Otp fido2)
        {
            // The answer is bound to the controller's host. The FIDO2 PIN is cleared whatever the
            // result.
            var result = fido2.CreateAnswer(LoginData.ControllerUrl.Url.Host, action.Fido2Pin, out var answer);
            action.Fido2Pin = null;
            if (result != Fido2Wrapper.FIDO_OK)
            {
                // Example: PIN_REQUIRED shows the PIN field with no error, and PIN_INVALID shows
                // it with OnBoardingFailedError. Any other failure shows only the error.
                action.FIDO2PinRequired = result is Fido2Wrapper.FIDO_ERR_PIN_REQUIRED or Fido2Wrapper.FIDO_ERR_PIN_INVALID;
                ShowError(action, result == Fido2Wrapper.FIDO_ERR_PIN_REQUIRED ? null : new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                return;
            }

            otp = answer;
        }
        else if (Seed is PushOtp)
        {
            // The waiting state is published before the call. With no code typed, "push" is sent
            // as the answer.
            action.WaitingPush = true;
            RequestNewInput(action, true);
            otp = string.IsNullOrEmpty(otp) ? "push" : otp;
        }
        else if (string.IsNullOrEmpty(otp))
        {
            ShowError(action, new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            return;
        }

        action.Otp = null;
        try
        {
            await LoginWithOnBoardingOtpAsync(otp, () => _canceled);
            Finish(LoginState.LoggingIn);
        }
        catch (RadiusReinitializeException e)
        {
            try
            {
                // A fresh seed refreshes the form with the new challenge and the exception's text.
                // If the seed cannot be fetched, the sign-in restarts at Login.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                DefaultActionData(action);
                ShowError(action, new ErrorMessage(e.Message));
            }
            catch (ErrorMessageException ex)
            {
                Finish(new LoginHandlerResult(LoginState.Login, ex.ErrorMessage));
            }
        }
        catch (OnBoardingLoginException)
        {
            Finish(new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.OnBoardingFailedError)));
        }
        catch (NoEntitlementException)
        {
            Finish(new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.NoEntitlementToken)));
        }
        catch (ErrorMessageException e)
        {
            ShowError(action, e.ErrorMessage);
        }
        finally
        {
            // This runs on every exit, including uncaught exceptions, so the push waiting state is
            // always cleared.
            action.WaitingPush = false;
        }
    }

    private void ShowError(OnBoardingOtpAction action, ErrorMessage? errorMessage)
    {
        action.ErrorMessage = errorMessage;
        RequestNewInput(action);
    }
}
