namespace Shared.Client.Url;

/// <summary>
/// A controller URL that cannot be used; UserFriendlyError is the message for the user.
/// </summary>
public class UrlException : ArgumentException
{
    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }

    public string UserFriendlyError { get; }
}
