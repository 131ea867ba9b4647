namespace Shared.Stubs.Gateway;

/// <summary>
/// Error codes of the control channel, as ControlChannelClient reads them.
/// </summary>
public enum ControlChannelError
{
    NoSession = 0,
    ServerError = 1,
    InvalidMessage = 2,
    ClaimsTokenInvalid = 3,
    EntitlementTokenInvalid = 4,
    ClaimsTokenExpired = 5,
    EntitlementTokenExpired = 6,
    EntitlementTokenRevoked = 7,
    ClaimsTokenRevoked = 8,
    UntrustedClaimsTokenInvalid = 9
}
