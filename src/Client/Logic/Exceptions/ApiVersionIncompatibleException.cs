namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The other side (controller, gateway or VPN driver) speaks an API version this client does not support.
/// </summary>
public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
