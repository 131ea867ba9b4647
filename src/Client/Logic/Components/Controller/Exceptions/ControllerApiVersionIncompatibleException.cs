/*
 * Carries a controller's 406 answer as an ApiVersionIncompatibleException, so handlers of the base
 * type still catch it, while this type also exposes the parsed error body.
 */
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller answered 406 Not Acceptable; ErrorResponse is its parsed body.
/// </summary>
public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
{
    public ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract errorResponse)
        : base(message, innerException)
    {
        // Stored as given with no null check, and never reassigned.
        ErrorResponse = errorResponse;
    }

    public NotAcceptableRestErrorContract ErrorResponse { get; }
}
