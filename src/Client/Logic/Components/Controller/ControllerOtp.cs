using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// The message for a rejected or failed OTP step, by kind of second factor.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalid)
    {
        if (push)
        {
            return invalid ? DisplayMessages.PushRejected : DisplayMessages.PushFailed;
        }

        if (fido2)
        {
            return invalid ? DisplayMessages.Fido2Rejected : DisplayMessages.Fido2Failed;
        }

        return invalid ? DisplayMessages.InvalidOtp : DisplayMessages.OtpFailed;
    }
}
