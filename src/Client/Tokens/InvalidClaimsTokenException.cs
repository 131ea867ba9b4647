namespace Shared.Client.Tokens;

/// <summary>
/// A claims token that is well formed but no longer valid (expired).
/// </summary>
public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message) : base(message)
    {
    }
}
