using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// A RADIUS challenge was refused; the challenge must be requested again. Message is the controller's text if any.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(HttpException innerException, string message)
        : base(message ?? innerException.Message, innerException)
    {
    }
}
