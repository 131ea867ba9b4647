using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// An error whose message is meant for the user.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message, int code = 0) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    /// <summary>
    /// The user sees the message; the detail goes only to the exception text.
    /// </summary>
    public ErrorMessageException(string message, string detail) : base($"{message} ({detail})")
    {
        ErrorMessage = new ErrorMessage(message);
    }

    public ErrorMessage ErrorMessage { get; }
}
