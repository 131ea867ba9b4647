/*
 * RunAsync sends READY, then reads 4-byte control headers and their payloads in a loop until the
 * stream fails, and throws InvalidDataException for any packet type other than 250. Pings are
 * echoed as pongs. FRAGMENT blocks are gathered until one reports 0 bytes left. JSON-RPC text goes
 * to HandleJsonAsync, where an error queued on the gateway is used before Answer. A successful
 * login sets LoggedIn, which update-tokens, unreachable-sites and gateway pushes require. One
 * semaphore serializes every write, so replies, pushes and route packets from different tasks
 * never interleave.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Gateway;

/// <summary>
/// One client tunnel: the control packets of VpnProxySite ([250, subtype, length BE16, payload])
/// over TLS, with the control-channel JSON-RPC inside the JSON_RPC packets.
/// </summary>
public class GatewaySession(SslStream stream, StandInGateway gateway)
{
    private const byte TypeCtrl = 250;
    private const byte SubtypeReady = 0;
    private const byte SubtypePing = 2;
    private const byte SubtypePong = 3;
    private const byte SubtypeRoutes = 5;
    private const byte SubtypeJsonRpc = 7;
    private const byte SubtypeFragment = 8;
    private const byte SubtypeAppHealth = 9;
    private const byte SubtypeExcludedRoutes = 10;
    private const byte Uncompressed = 0;
    private const byte Zlib = 2;

    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private MemoryStream? _fragments;

    public bool LoggedIn { get; private set; }

    public async Task RunAsync(CancellationToken cancel)
    {
        await SendPacketAsync(SubtypeReady, []);

        var header = new byte[4];
        while (true)
        {
            await stream.ReadExactlyAsync(header, cancel);
            if (header[0] != TypeCtrl)
            {
                throw new InvalidDataException($"Packet type {header[0]} is not a control packet.");
            }

            // The length is big-endian, so header bytes 0x01 and 0x2C give 300 payload bytes, and
            // no payload can exceed 65535.
            var payload = new byte[header[2] * 256 + header[3]];
            await stream.ReadExactlyAsync(payload, cancel);
            await HandlePacketAsync(header[1], payload);
        }
    }

    /// <summary>
    /// Sends a JSON-RPC notification from the gateway.
    /// </summary>
    public Task PushAsync(string method, JsonNode? parameters) =>
        SendJsonAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters?.DeepClone() });

    /// <summary>
    /// Sends ROUTES or EXCLUDED_ROUTES: [compression 0] then [family 4|6][prefix][address] per "address/prefix".
    /// </summary>
    public Task SendRoutesAsync(bool excluded, IEnumerable<string> routes)
    {
        var payload = new List<byte> { Uncompressed };
        foreach (var route in routes)
        {
            var parts = route.Split('/');
            var address = IPAddress.Parse(parts[0]).GetAddressBytes();
            payload.Add((byte)(address.Length == 4 ? 4 : 6));
            payload.Add(byte.Parse(parts[1]));
            payload.AddRange(address);
        }

        return SendPacketAsync(excluded ? SubtypeExcludedRoutes : SubtypeRoutes, payload.ToArray());
    }

    /// <summary>
    /// Sends APP_HEALTH: [compression 0][total BE32][unhealthy BE32].
    /// </summary>
    public Task SendAppHealthAsync(uint total, uint unhealthy)
    {
        var payload = new byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(1), total);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(5), unhealthy);
        return SendPacketAsync(SubtypeAppHealth, payload);
    }

    private async Task HandlePacketAsync(byte subtype, byte[] payload)
    {
        switch (subtype)
        {
            case SubtypePing:
                await SendPacketAsync(SubtypePong, payload);
                break;
            case SubtypeJsonRpc when payload.Length >= 2:
                await HandleJsonAsync(Unpack(payload[0], payload.AsSpan(1)));
                break;
            case SubtypeFragment when payload.Length > 6:
                // [inner subtype][compression][bytes left after this block, BE32][block], as the
                // client sends them.
                _fragments ??= new MemoryStream();
                _fragments.Write(payload, 6, payload.Length - 6);
                if (BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(2)) == 0)
                {
                    byte[] whole = [payload[1], .. _fragments.ToArray()];
                    _fragments = null;
                    await HandlePacketAsync(payload[0], whole);
                }
                break;
        }
    }

    private async Task HandleJsonAsync(string text)
    {
        JsonNode message;
        try
        {
            message = JsonNode.Parse(text);
        }
        catch (JsonException e)
        {
            gateway.Log($"Dropped a JSON-RPC message that does not parse: {e.Message}");
            return;
        }

        // Replies to pushed notifications do not come, and anything else without a method is dropped.
        var method = (string?)message?["method"];
        if (method == null)
        {
            return;
        }

        var parameters = message["params"];
        gateway.OnRequest(method, parameters);
        var error = gateway.TakeNextError() ?? Answer(method, parameters);
        gateway.Log($"'{method}' answered with {(error == null ? "true" : $"error {error}")}.");

        var id = message["id"];
        if (id == null)
        {
            return;
        }

        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        if (error == null)
        {
            reply["result"] = true;
        }
        else
        {
            reply["error"] = new JsonObject { ["code"] = error, ["message"] = ((ControlChannelError)error).ToString() };
        }

        await SendJsonAsync(reply);
    }

    /// <summary>
    /// Returns the error code for a request, or null when it is answered with true.
    /// </summary>
    private int? Answer(string method, JsonNode? parameters)
    {
        switch (method)
        {
            case "login":
                var error = CheckTokens(parameters, true);
                LoggedIn = error == null;
                return error;
            case "update-tokens":
                return LoggedIn ? CheckTokens(parameters, false) : (int)ControlChannelError.NoSession;
            case "unreachable-sites":
                return LoggedIn ? null : (int)ControlChannelError.NoSession;
            default:
                // -32601 is the JSON-RPC method-not-found code, and the reply's message is the
                // bare number because the enum names no such value.
                return -32601;
        }
    }

    /// <summary>
    /// Login needs both signed tokens; update-tokens checks those it carries (null ones are left out).
    /// The device-claims token is not checked.
    /// </summary>
    private int? CheckTokens(JsonNode? parameters, bool required)
    {
        var claims = (string?)parameters?["claimsToken"];
        var entitlement = (string?)parameters?["entitlementToken"];

        var claimsResult = required || claims != null ? gateway.Verifier.Check(claims) : TokenVerifier.Result.Valid;
        if (claimsResult != TokenVerifier.Result.Valid)
        {
            return (int)(claimsResult == TokenVerifier.Result.Expired ? ControlChannelError.ClaimsTokenExpired : ControlChannelError.ClaimsTokenInvalid);
        }

        var entitlementResult = required || entitlement != null ? gateway.Verifier.Check(entitlement) : TokenVerifier.Result.Valid;
        if (entitlementResult != TokenVerifier.Result.Valid)
        {
            return (int)(entitlementResult == TokenVerifier.Result.Expired ? ControlChannelError.EntitlementTokenExpired : ControlChannelError.EntitlementTokenInvalid);
        }

        return null;
    }

    /// <summary>
    /// Compresses messages over 100 bytes, like the client, but only while the client's unpack
    /// buffer (64 times the packed size) still holds the result. Never fragments.
    /// </summary>
    private Task SendJsonAsync(JsonNode message)
    {
        var data = Encoding.UTF8.GetBytes(message.ToJsonString());
        var compression = Uncompressed;
        if (data.Length > 100)
        {
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            {
                zlib.Write(data);
            }

            var packed = output.ToArray();
            // Packed output is used only when it is smaller and at least one sixty-fourth of the
            // original, so 6400 bytes need at least 100 packed bytes.
            if (packed.Length < data.Length && packed.Length * 64L >= data.Length)
            {
                data = packed;
                compression = Zlib;
            }
        }

        return SendPacketAsync(SubtypeJsonRpc, [compression, .. data]);
    }

    private static string Unpack(byte compression, ReadOnlySpan<byte> data)
    {
        switch (compression)
        {
            case Uncompressed:
                return Encoding.UTF8.GetString(data);
            case Zlib:
                using (var zlib = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress))
                using (var reader = new StreamReader(zlib, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            default:
                throw new InvalidDataException($"Unknown compression {compression}.");
        }
    }

    private async Task SendPacketAsync(byte subtype, byte[] payload)
    {
        if (payload.Length > ushort.MaxValue)
        {
            throw new InvalidOperationException("The packet is too large; the stand-in does not fragment towards the client.");
        }

        byte[] packet = [TypeCtrl, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];
        await _writeLock.WaitAsync();
        try
        {
            await stream.WriteAsync(packet);
            await stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
