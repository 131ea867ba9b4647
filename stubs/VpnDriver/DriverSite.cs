using System.Net;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Ssl;
using Shared.Vpn;

namespace Shared.Stubs.VpnDriver;

/// <summary>
/// One deployed site: keeps a tunnel (through SslWrapper) to one of its gateways, opening it again
/// 2 s after a failure or close unless the certificates are refused, and relays the control
/// channel in its JSON_RPC packets.
/// </summary>
public class DriverSite
{
    private const byte SubtypeReady = 0;
    private const byte SubtypePing = 2;
    private const byte SubtypePong = 3;
    private const byte SubtypeJsonRpc = 7;
    private const byte Zlib = 2;

    private readonly StandInVpnDriver _driver;
    private readonly string _p12;
    private readonly string _ca;
    private volatile bool _stopped;
    private uint _tunnel;

    public DriverSite(Site site, string p12, string ca, StandInVpnDriver driver)
    {
        Site = site;
        _p12 = p12;
        _ca = ca;
        _driver = driver;
        Deployment = JsonSerializer.Serialize(site) + p12 + ca;
    }

    public Site Site { get; }

    /// <summary>
    /// What was deployed for the site, to tell a changed site from an unchanged one.
    /// </summary>
    public string Deployment { get; }

    public SiteStatus Status { get; private set; } = new() { Status = "connecting" };

    public void Start() => new Thread(Run) { IsBackground = true, Name = $"site {Site.Id}" }.Start();

    public void Stop()
    {
        _stopped = true;
        SslWrapper.shim_disconnect(_tunnel);
    }

    /// <summary>
    /// Closes the tunnel; it is opened again 2 s later.
    /// </summary>
    public void Disconnect() => SslWrapper.shim_disconnect(_tunnel);

    /// <summary>
    /// Sends a control-channel message as a JSON_RPC packet, zlib-packed above 100 bytes as the
    /// client does. False when the tunnel is not open or the write fails.
    /// </summary>
    public bool Send(string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        var packet = new byte[5 + data.Length];
        packet[0] = 250;
        packet[1] = SubtypeJsonRpc;
        data.CopyTo(packet, 5);
        var length = data.Length;
        if (length > 100)
        {
            var packed = SslWrapper.shim_pack(Zlib, data, length, packet, 5, length);
            if (packed > 0)
            {
                length = packed;
                packet[4] = Zlib;
            }
        }

        length++;
        if (length > ushort.MaxValue)
        {
            return false;
        }

        packet[2] = (byte)(length >> 8);
        packet[3] = (byte)length;
        return SslWrapper.shim_write(_tunnel, packet, 4 + length, 0) == 4 + length;
    }

    private void Run()
    {
        if (Site.Gateways.Count == 0)
        {
            SetStatus("disconnected", null, null, VpnErrorCode.None);
            return;
        }

        for (var attempt = 0; !_stopped; attempt++)
        {
            var gateway = Site.Gateways[attempt % Site.Gateways.Count];
            var (host, port) = SplitAddress(gateway.Address);
            var isIp = IPAddress.TryParse(host, out _);
            SetStatus("connecting", gateway.Id, host, VpnErrorCode.None);

            var tunnel = SslWrapper.shim_connect(Site.Id, isIp ? "" : host, isIp ? host : "", port, 30, true, gateway.Protocol == "dtls",
                gateway.Protocol == "quic", _p12, _ca, null, null, null, null, "stand-in", out var error);
            if (tunnel == 0)
            {
                SetStatus("disconnected", gateway.Id, host, error.VpnErrorCode);
                if (error.VpnErrorCode is >= VpnErrorCode.BadClientCertificate and <= VpnErrorCode.CrlCertRevoked)
                {
                    // Retrying cannot help; a new deploy (e.g. with a renewed certificate) starts over.
                    _driver.ReportError(error.VpnErrorCode, $"Site '{Site.Id}': TLS with gateway '{gateway.Id}' failed.");
                    return;
                }

                Thread.Sleep(2000);
                continue;
            }

            _tunnel = tunnel;
            if (!_stopped)
            {
                Relay(tunnel, gateway.Id, host);
            }

            SslWrapper.shim_disconnect(tunnel);
            _tunnel = 0;
            if (!_stopped)
            {
                SetStatus("disconnected", gateway.Id, host, VpnErrorCode.None);
                _driver.ReportSendToError(Site.Id);
                Thread.Sleep(2000);
            }
        }
    }

    /// <summary>
    /// Reads the tunnel until it closes.
    /// </summary>
    private void Relay(uint tunnel, string gatewayId, string host)
    {
        var buffer = new byte[4 + ushort.MaxValue];
        int length;
        while ((length = SslWrapper.shim_read(tunnel, buffer, buffer.Length)) > 0)
        {
            switch (buffer[1])
            {
                case SubtypeReady:
                    SetStatus("connected", gatewayId, host, VpnErrorCode.None);
                    break;
                case SubtypePing:
                    buffer[1] = SubtypePong;
                    SslWrapper.shim_write(tunnel, buffer, length, 0);
                    break;
                case SubtypeJsonRpc when length > 5:
                    var json = Unpack(buffer, length);
                    try
                    {
                        _driver.ReportSendTo(Site.Id, JsonSerializer.Deserialize<JsonElement>(json));
                    }
                    catch (JsonException e)
                    {
                        _driver.Log($"Site '{Site.Id}': dropped a message that does not parse: {e.Message}");
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The message text, or "" (which does not parse) for an unknown compression or bad data.
    /// </summary>
    private static string Unpack(byte[] packet, int length)
    {
        switch (packet[4])
        {
            case 0:
                return Encoding.UTF8.GetString(packet, 5, length - 5);
            case Zlib:
                var data = new byte[(length - 5) * 64];
                var unpacked = SslWrapper.shim_unpack(Zlib, packet, 5, length - 5, data, data.Length);
                return unpacked < 0 ? "" : Encoding.UTF8.GetString(data, 0, unpacked);
            default:
                return "";
        }
    }

    /// <summary>
    /// "host:port"; without a port, 443.
    /// </summary>
    private static (string Host, int Port) SplitAddress(string address)
    {
        var colon = address.LastIndexOf(':');
        return colon > 0 && address.IndexOf(':') == colon
            ? (address[..colon], int.Parse(address[(colon + 1)..]))
            : (address, 443);
    }

    private void SetStatus(string status, string gatewayId, string host, VpnErrorCode code)
    {
        Status = new SiteStatus
        {
            Status = status,
            GatewayId = gatewayId,
            Host = host,
            Ip = IPAddress.TryParse(host, out _) ? host : "",
            VpnErrorCode = code
        };
        if (!_stopped)
        {
            _driver.ReportStatus();
        }
    }
}
