namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The VPN driver cannot work; the session logs out with this message.
/// </summary>
public class VpnDriverMalfunctionException : Exception
{
    public VpnDriverMalfunctionException(string message) : base(message)
    {
    }
}
