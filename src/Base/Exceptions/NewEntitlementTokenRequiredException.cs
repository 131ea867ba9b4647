namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway asks for a newer entitlement token than the one with this id.
/// </summary>
public class NewEntitlementTokenRequiredException : Exception
{
    public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
