namespace Shared.Base.Exceptions;

/// <summary>
/// A remote operation (gateway or VPN driver) failed on the other side.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message)
    {
    }

    public OperationFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
