namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the byte stream that carries the newline-delimited JSON-RPC link to the VPN driver.
/// </summary>
public interface ITextCommunicationFactory
{
    /// <summary>
    /// Throws IOException when the driver cannot be reached.
    /// </summary>
    Stream Connect();
}
