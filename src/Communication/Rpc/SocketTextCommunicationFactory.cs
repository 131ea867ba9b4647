using System.Net;
using System.Net.Sockets;
using Shared.Service.Interfaces;

namespace Shared.Communication.Rpc;

/// <summary>
/// Connects to the VPN driver over TCP (an IPEndPoint, e.g. on 127.0.0.1) or a Unix socket
/// (a UnixDomainSocketEndPoint).
/// </summary>
public class SocketTextCommunicationFactory : ITextCommunicationFactory
{
    private readonly EndPoint _endPoint;

    public SocketTextCommunicationFactory(EndPoint endPoint)
    {
        _endPoint = endPoint;
    }

    public Stream Connect()
    {
        var protocol = _endPoint is UnixDomainSocketEndPoint ? ProtocolType.Unspecified : ProtocolType.Tcp;
        var socket = new Socket(_endPoint.AddressFamily, SocketType.Stream, protocol);
        try
        {
            socket.Connect(_endPoint);
        }
        catch (SocketException e)
        {
            socket.Dispose();
            throw new IOException($"Cannot reach the VPN driver at '{_endPoint}': {e.Message}", e);
        }

        return new NetworkStream(socket, ownsSocket: true);
    }
}
