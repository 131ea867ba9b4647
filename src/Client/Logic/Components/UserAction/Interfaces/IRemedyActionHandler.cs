/*
 * Three calls for OTP and enter-password remedies: getting the seed that says how the second
 * factor is proven, sending an OTP answer, and checking a password, reason or token answer.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Sends the answers of remedies to the controller.
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

    /// <summary>
    /// UserActionLifeCycleLogic passes a function that starts returning true once the user cancels
    /// the OTP prompt.
    /// </summary>
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    /// <summary>
    /// UserActionLifeCycleLogic closes the prompt on true and shows errorMessage on it on false.
    /// </summary>
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
}
