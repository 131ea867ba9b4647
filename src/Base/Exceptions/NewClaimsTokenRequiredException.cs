namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway asks for a newer claims token than the one with this id.
/// </summary>
public class NewClaimsTokenRequiredException : Exception
{
    public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
