namespace Shared.Client.Tokens;

/// <summary>
/// Claims the device reports about itself, name to value. Sent unsigned, as the "untrusted"
/// claims token (see TokenParser.CreateDeviceClaimsToken).
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(Dictionary<string, object> claims)
    {
        Claims = claims;
    }

    public Dictionary<string, object> Claims { get; }
}
