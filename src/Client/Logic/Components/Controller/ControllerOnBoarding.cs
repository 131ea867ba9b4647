using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Keys of the on-boarding cookies in secure storage: one per controller CA, user and device.
/// </summary>
public static class ControllerOnBoarding
{
    public static string GetOnBoardingPrefix(string caCertificate) =>
        caCertificate == null ? null : $"onboarding:{caCertificate.GetSha256ThumbprintLower()}:";

    /// <summary>
    /// Null when the provider names no user before signing in.
    /// </summary>
    public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) =>
        DistinguishedOnBoardingCookieKey(caCertificate, (provider as CredentialProvider)?.Credentials?.Username, deviceInfo);

    public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
    {
        var prefix = GetOnBoardingPrefix(caCertificate);
        if (prefix == null || string.IsNullOrEmpty(username))
        {
            return null;
        }

        return $"{prefix}{username}:{deviceInfo?.DeviceId}";
    }
}
