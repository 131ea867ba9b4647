/*
 * Fixed English texts for the UI, each an expression-bodied static property returning the same
 * literal on every read; unlike I18NHelper, none depends on the chosen Language.
 */
namespace Shared.Client.Resources;

/// <summary>
/// User-facing messages, in English.
/// </summary>
public static class DisplayMessages
{
    /// <summary>
    /// Errors about reaching or trusting the controller and about this client's compatibility with
    /// it.
    /// </summary>
    public static string ApiIncompatibleError => "This client version is not compatible with the controller.";
    public static string CertificateFailed => "The certificate could not be used.";
    public static string ControllerConnectionError => "Could not connect to the controller.";
    public static string InternalError => "An internal error occurred.";
    public static string InvalidCertificateError => "The controller's certificate is not valid.";
    /// <summary>
    /// Asks the user to sign in again rather than naming a cause.
    /// </summary>
    public static string InvalidClaimsToken => "Your session is no longer valid. Please sign in again.";
    public static string InvalidControllerUrl => "The controller URL is not valid.";
    /// <summary>
    /// Failure texts for the sign-in methods: FIDO2, OTP, push and SAML each have their own, and
    /// FIDO2 and push also tell a rejection apart from a failure.
    /// </summary>
    public static string Fido2Failed => "The security key check failed.";
    public static string Fido2Rejected => "The security key was not accepted.";
    public static string InvalidIdentityProvider => "The identity provider is not valid.";
    public static string InvalidOtp => "The one-time password is not valid.";
    public static string InvalidPassword => "The password is not valid.";
    public static string LicenseError => "The controller's license does not allow this sign-in.";
    public static string LoginFailed => "Sign-in failed.";
    public static string NoEntitlementToken => "You have no entitlements.";
    public static string NotAController => "The address does not belong to a controller.";
    public static string OnBoardingFailedError => "On-boarding failed.";
    public static string OtpFailed => "The one-time password check failed.";
    public static string PleaseContactYourAdministrator => "Please contact your administrator.";
    public static string PushFailed => "The push notification check failed.";
    public static string PushRejected => "The push notification was rejected.";
    public static string ProcessFailedToStart => "The process failed to start.";
    public static string ProfilesControlledByAdmin => "Profiles are controlled by your administrator.";
    public static string SamlFailed => "Sign-in with the identity provider failed.";
}
