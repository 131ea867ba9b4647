namespace Shared.Client.Resources;

/// <summary>
/// The messages a sign-in method shows for its own failures.
/// </summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; init; } = "Authentication failed.";
}
