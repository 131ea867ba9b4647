namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// The value sent as the HTTP Authorization header (e.g. "Bearer ...").
/// </summary>
public class AuthorizationHeader
{
    public string Authorization { get; set; }
}
