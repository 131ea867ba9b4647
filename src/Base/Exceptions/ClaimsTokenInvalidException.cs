namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway could not accept the claims token with this id.
/// </summary>
public class ClaimsTokenInvalidException : Exception
{
    public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
