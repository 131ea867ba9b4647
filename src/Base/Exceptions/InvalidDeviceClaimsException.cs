namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway refused the device claims.
/// </summary>
public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
