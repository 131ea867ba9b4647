/*
 * Plays the driver daemon for a single client connection. The constructor starts listening on a
 * loopback port and accepts in the background, and the nested target records each JSON-RPC call
 * the client makes in Calls. Tests poll Calls with WaitForAsync and push notifications with
 * NotifyAsync, which works only once the client has connected, because the RPC connection exists
 * only after the accept. For each site, a gateway end relays in both directions: incoming send-to
 * messages are delivered to it, and texts it sends go back to the client as send-to notifications.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using StreamJsonRpc;

namespace Shared.Tests.Vpn;

/// <summary>
/// A VPN driver daemon on 127.0.0.1 (newline-delimited JSON-RPC): records the client's calls and
/// sends what the test asks.
/// </summary>
public sealed class FakeDriver : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; after Start, EndPoint reports the port it chose.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Holds one gateway end per site id, created on first use by either GatewayEndFor or an
    /// incoming send-to.
    /// </summary>
    private readonly ConcurrentDictionary<string, GatewayChannel> _gateways = new();
    /// <summary>
    /// Stays null until AcceptAsync has accepted a client.
    /// </summary>
    private JsonRpc _rpc;

    public FakeDriver()
    {
        _listener.Start();
        // Not awaited, so the constructor returns while the accept is still pending.
        _ = AcceptAsync();
    }

    public IPEndPoint EndPoint => (IPEndPoint)_listener.LocalEndpoint;

    public ConcurrentQueue<(string Method, JsonElement Params)> Calls { get; } = new();

    /// <summary>
    /// Relays the site's send-to messages to this gateway end, and its texts back as send-to.
    /// </summary>
    public GatewayChannel GatewayEndFor(string siteId) => _gateways.GetOrAdd(siteId, id => new GatewayChannel(text =>
        _ = NotifyAsync("send-to", new { id = "staticid", siteId = id, message = JsonDocument.Parse(text).RootElement })));

    public Task NotifyAsync(string method, object parameters) => _rpc.NotifyWithParameterObjectAsync(method, parameters);

    /// <summary>
    /// Returns the parameters of the earliest recorded call with this name. Calls are never
    /// removed, so a second wait for the same method returns the same call at once. It polls 250
    /// times at 20 ms, about five seconds, before throwing.
    /// </summary>
    public async Task<JsonElement> WaitForAsync(string method)
    {
        for (var i = 0; i < 250; i++)
        {
            var call = Calls.FirstOrDefault(c => c.Method == method);
            // The default tuple has a null Method, which is how a miss is recognised.
            if (call.Method != null)
            {
                return call.Params;
            }
            await Task.Delay(20);
        }
        throw new TimeoutException($"No '{method}' from the client.");
    }

    public void Dispose()
    {
        _rpc?.Dispose();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        // Only one client is ever accepted; later connections are left waiting.
        var client = await _listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        rpc.AddLocalRpcTarget(new Target(this));
        // Set before StartListening, so a gateway reply triggered by the client's first send-to
        // can already be notified back.
        _rpc = rpc;
        rpc.StartListening();
    }

    /// <summary>
    /// Calls without parameters are recorded with a default JsonElement, whose ValueKind is
    /// Undefined.
    /// </summary>
    private void Record(string method, JsonElement parameters = default) => Calls.Enqueue((method, parameters));

    private class Target
    {
        private readonly FakeDriver _driver;

        public Target(FakeDriver driver) => _driver = driver;

        [JsonRpcMethod("hello")]
        public void Hello() => _driver.Record("hello");

        [JsonRpcMethod("setloglevel")]
        public int SetLogLevel(JsonElement level)
        {
            _driver.Record("setloglevel", level);
            // The zero goes back to the client as the call's result.
            return 0;
        }

        [JsonRpcMethod("deploy")]
        public void Deploy(JsonElement siteConfig) => _driver.Record("deploy", siteConfig);

        [JsonRpcMethod("undeploy")]
        public void Undeploy() => _driver.Record("undeploy");

        [JsonRpcMethod("disconnect")]
        public void Disconnect(JsonElement gateway) => _driver.Record("disconnect", gateway);

        [JsonRpcMethod("send-to")]
        public void SendTo(JsonElement contract)
        {
            _driver.Record("send-to", contract);
            // Delivers the raw JSON text of the message field to the site's gateway end, creating
            // the end if the test has not asked for it yet. GetProperty throws if siteId or
            // message is missing.
            _driver.GatewayEndFor(contract.GetProperty("siteId").GetString()).Deliver(contract.GetProperty("message").GetRawText());
        }
    }
}
