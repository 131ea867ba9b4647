namespace Shared.Client.Tokens;

/// <summary>
/// Identity, expiry (local time, null when the token has none) and allocated addresses of an
/// entitlement token.
/// </summary>
public readonly record struct TokenInfo(string TokenId, DateTime? ExpirationTime, string AllocatedIpv4, string AllocatedIpv6);
