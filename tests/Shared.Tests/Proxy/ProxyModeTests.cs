/*
 * Runs ProxyVpnDriver end to end against a StandInGateway started for each test in a temp folder,
 * with a TestCa that issues the client certificate and signs tokens. Most tests hand the driver a
 * SiteConfig for one uniquely named site. They then poll the recorded statuses, and the
 * registration that SdpProxyWrapper.FindGateway exposes by site name, until the expected state
 * appears. The status handler records the latest status per site and every status in arrival
 * order, so tests can check both the end state and what came before it. Two tests use
 * ProxyVpnDevice directly, one with a VpnProxySite, to feed control packets or a deployment
 * without the driver.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Stubs.Gateway;
using Shared.Tests.Vpn;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;

namespace Shared.Tests.Proxy;

/// <summary>
/// Proxy mode: ProxyVpnDriver over the SdpProxyWrapper and SslWrapper stand-ins, with tunnels to
/// the gateway stand-in (stubs/Gateway) and a CA and client certificate made here. Site names are
/// unique per test, since the proxy stand-in is looked up by gateway name.
/// </summary>
public class ProxyModeTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the CA files and the gateway's config, and is deleted with everything in it after each
    /// test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("h11-proxy-").FullName;
    /// <summary>
    /// Latest status per site, overwritten on each event.
    /// </summary>
    private readonly ConcurrentDictionary<string, SiteStatus> _statuses = new();
    /// <summary>
    /// Every status in arrival order, for checks on what happened before the end state.
    /// </summary>
    private readonly ConcurrentQueue<SiteStatus> _history = new();
    private TestCa _ca;
    private StandInGateway _gateway;
    private ProxyVpnDriver _driver;
    private string _ip4;

    public async Task InitializeAsync()
    {
        _ca = new TestCa(_folder);
        File.WriteAllText(Path.Combine(_folder, "gateway.json"), """{"port":0,"controllerDataFolder":"."}""");
        _gateway = await StandInGateway.StartAsync(Path.Combine(_folder, "gateway.json"));

        // As ConnectedLogicFactory creates it in proxy mode.
        _driver = new ProxyVpnDriver(new NullProxyAutoConfig());
        _driver.OnSiteStatusChanged += (sites, ip4, _) =>
        {
            _ip4 = ip4;
            foreach (var (site, status) in sites.Statuses)
            {
                // A copy is recorded so the test keeps each status's values as they were when the
                // event fired.
                var copy = new SiteStatus { Status = status.Status, GatewayId = status.GatewayId, Host = status.Host, Ip = status.Ip, VpnErrorCode = status.VpnErrorCode };
                _statuses[site] = copy;
                _history.Enqueue(copy);
            }
        };
        // The handler is attached before Connect, so every status event from then on is recorded.
        _driver.Connect();
    }

    public async Task DisposeAsync()
    {
        // The driver is closed before the gateway it tunnels to is disposed.
        _driver.Close();
        await _gateway.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task DeployedSiteOpensATunnelAndReadyBringsItUpWithItsIps()
    {
        _driver.SynchronizeSiteConfig(Config(new Site("px-up", "10.0.0.2", "fd00::2", [new Gateway("gw1", $"127.0.0.1:{_gateway.Port}", "tls", 1)], [], false,
            ["10.1.0.0/16", "fd01::/64"], ["10.1.2.0/24"], null)));
        // The configuration is taken in at once, before any tunnel is up.
        Assert.False(_driver.OutOfSync);

        var status = await WaitForStatus("px-up", s => s.Status == "connected");
        Assert.Equal(SiteState.Connected, status.SiteState);
        Assert.Equal("gw1", status.GatewayId);
        Assert.Equal("127.0.0.1", status.Ip);
        // The IPv4 address reported with the statuses is the site's own address, not the
        // gateway's.
        Assert.Equal("10.0.0.2", _ip4);
        // Before READY the tunnel was only open.
        Assert.Contains(_history, s => s.Status == "connecting" && s.GatewayId == "gw1");

        // The pattern yields null until the registration exists with two routes, so WaitFor keeps
        // polling.
        var registered = await WaitFor(() => SdpProxyWrapper.FindGateway("px-up") is { Routes.Length: 2 } g ? g : null);
        Assert.Equal("10.0.0.2", registered.Ip4);
        Assert.Equal("fd00::2", registered.Ip6);
        Assert.Equal(new[] { "10.1.0.0/16", "fd01::/64" }, registered.Routes);
        Assert.Equal(new[] { "10.1.2.0/24" }, registered.ExcludedRoutes);

        _driver.UnDeploy();
        // UnDeploy removes the registration at once; this assertion does not wait.
        Assert.Null(SdpProxyWrapper.FindGateway("px-up"));
        Assert.False(_driver.Connected);
    }

    [Fact]
    public async Task JsonRpcMessagesMakeTheRoundTripCompressedAndNot()
    {
        var received = new ConcurrentQueue<(string Site, JsonNode Message)>();
        // Messages are turned into JSON text and parsed again, so assertions read them as JsonNode
        // whatever type the driver delivers.
        _driver.OnControlChannelMessageReceived += (site, message) => received.Enqueue((site, JsonNode.Parse(Serializer.ToJson(message))));
        var requests = new ConcurrentQueue<(string Method, JsonNode Params)>();
        // Parameters are deep-cloned, so each recorded node is independent of the gateway's own
        // objects.
        _gateway.RequestReceived += (method, parameters) => requests.Enqueue((method, parameters?.DeepClone()));
        _driver.SynchronizeSiteConfig(Config(new Site("px-rpc", "10.0.0.3", null, [new Gateway("gw1", $"127.0.0.1:{_gateway.Port}", "tls", 1)], [], false,
            [], [], null)));
        await WaitForStatus("px-rpc", s => s.Status == "connected");

        // Over 100 bytes, so the client packs it; the gateway checks both tokens.
        var claims = _ca.Sign("c1");
        var login = new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "login",
            ["params"] = new JsonObject { ["claimsToken"] = claims, ["entitlementToken"] = _ca.Sign("e1") }
        };
        Send("px-rpc", login.ToJsonString());
        // Casting to int? gives null for messages without an id, such as notifications. When
        // nothing matches, FirstOrDefault gives a default tuple whose Message is null, so polling
        // goes on.
        var reply = await WaitFor(() => received.FirstOrDefault(m => (int?)m.Message["id"] == 1).Message);
        Assert.True((bool)reply["result"]);
        // The gateway saw the same claims token the client sent, so packing and unpacking lost
        // nothing.
        Assert.Equal(claims, (string)Assert.Single(requests, r => r.Method == "login").Params["claimsToken"]);

        // Short: sent as it is, and answered as it is.
        Send("px-rpc", """{"jsonrpc":"2.0","id":2,"method":"unreachable-sites","params":{"sites":["s"]}}""");
        reply = await WaitFor(() => received.FirstOrDefault(m => (int?)m.Message["id"] == 2).Message);
        Assert.True((bool)reply["result"]);
        Assert.Equal("s", (string)Assert.Single(requests, r => r.Method == "unreachable-sites").Params["sites"][0]);

        // The gateway packs a long notification.
        var text = string.Join(" ", Enumerable.Range(0, 60).Select(i => $"line {i}"));
        Assert.Equal(1, await _gateway.PushAsync("display-message", new JsonObject { ["message"] = text }));
        // Takes the first received message with this method, together with the site it came from.
        var (site, pushed) = await WaitFor(() => received.FirstOrDefault(m => (string)m.Message["method"] == "display-message"));
        Assert.Equal("px-rpc", site);
        Assert.Equal(text, (string)pushed["params"]["message"]);
    }

    [Fact]
    public async Task DynamicRoutesAreAddedAndRemoved()
    {
        _driver.SynchronizeSiteConfig(Config(new Site("px-routes", "10.0.0.4", "fd00::4", [new Gateway("gw1", $"127.0.0.1:{_gateway.Port}", "tls", 1)], [], true,
            ["10.1.0.0/16"], [], null)));
        await WaitForStatus("px-routes", s => s.Status == "connected");
        await WaitFor(() => SdpProxyWrapper.FindGateway("px-routes"));

        // Loopback is not routable; IPv6 routes are taken as the site has an IPv6 address.
        await _gateway.SendRoutesAsync(false, "192.168.1.0/24", "127.0.0.1/32", "2003::/64");
        var gateway = await WaitFor(() => SdpProxyWrapper.FindGateway("px-routes") is { Routes.Length: 3 } g ? g : null);
        Assert.Equal(new[] { "10.1.0.0/16", "192.168.1.0/24", "2003::/64" }, gateway.Routes);

        // A new list replaces the old one.
        await _gateway.SendRoutesAsync(false, "192.168.2.0/24");
        gateway = await WaitFor(() => SdpProxyWrapper.FindGateway("px-routes") is { } g && g.Routes.Contains("192.168.2.0/24") ? g : null);
        Assert.Equal(new[] { "10.1.0.0/16", "192.168.2.0/24" }, gateway.Routes);

        await _gateway.SendRoutesAsync(true, "192.168.2.128/25");
        gateway = await WaitFor(() => SdpProxyWrapper.FindGateway("px-routes") is { ExcludedRoutes.Length: 1 } g ? g : null);
        Assert.Equal(new[] { "192.168.2.128/25" }, gateway.ExcludedRoutes);

        // An empty exclusion list clears the earlier exclusion.
        await _gateway.SendRoutesAsync(true);
        await WaitFor(() => SdpProxyWrapper.FindGateway("px-routes") is { ExcludedRoutes.Length: 0 } g ? g : null);
    }

    [Fact]
    public async Task TheGatewayIsChosenByWeight()
    {
        // Both gateways share one address; only the weights differ, 0 for light and 3 for heavy.
        _driver.SynchronizeSiteConfig(Config(new Site("px-weight", "10.0.0.5", null,
            [new Gateway("light", $"127.0.0.1:{_gateway.Port}", "tls", 0), new Gateway("heavy", $"127.0.0.1:{_gateway.Port}", "tls", 3)], [], false, [], [], null)));

        var status = await WaitForStatus("px-weight", s => s.Status == "connected");
        Assert.Equal("heavy", status.GatewayId);
        // Light never appears in the history, so it was never tried.
        Assert.DoesNotContain(_history, s => s.GatewayId == "light");
    }

    [Fact]
    public async Task AGatewayThatFailedIsLeftAloneForItsDeadTime()
    {
        // A listener is started and stopped to get a loopback port with nothing on it, so
        // connecting there fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // "dead" is tried first (the only weight); after it fails only "live" is left to try.
        _driver.SynchronizeSiteConfig(Config(new Site("px-dead", "10.0.0.6", null,
            [new Gateway("dead", $"127.0.0.1:{closedPort}", "tls", 100), new Gateway("live", $"127.0.0.1:{_gateway.Port}", "tls", 0)], [], false, [], [], null)));

        var status = await WaitForStatus("px-dead", s => s.Status == "connected");
        Assert.Equal("live", status.GatewayId);
        var history = _history.ToList();
        var firstConnecting = history.FindIndex(s => s.Status == "connecting");
        // The failed attempt shows as disconnected before any tunnel reports connecting. With no
        // connecting status at all, FindIndex gives -1, Take yields nothing, and the check fails.
        Assert.Contains(history.Take(firstConnecting), s => s.Status == "disconnected");
    }

    [Fact]
    public async Task WorseAppHealthMakesTheSiteReconnectToAnotherGateway()
    {
        _driver.SynchronizeSiteConfig(Config(new Site("px-health", "10.0.0.7", null,
            [new Gateway("gw-a", $"127.0.0.1:{_gateway.Port}", "tls", 1), new Gateway("gw-b", $"127.0.0.1:{_gateway.Port}", "tls", 1)], [], false, [], [], null)));
        var first = (await WaitForStatus("px-health", s => s.Status == "connected")).GatewayId;
        // The tunnel is kept so a reconnect can be told apart from the same connection.
        var tunnel = (await WaitFor(() => SdpProxyWrapper.FindGateway("px-health"))).Tunnel;

        // Equal or no worse health keeps the gateway.
        await _gateway.SendAppHealthAsync(10, 0);
        // A second gives any unwanted reconnect time to show before the tunnel is compared.
        await Task.Delay(1000);
        Assert.Equal(tunnel, SdpProxyWrapper.FindGateway("px-health")?.Tunnel);

        // The other gateway has no unhealthy apps on record, so this one is left.
        await _gateway.SendAppHealthAsync(10, 3);
        // Both gateways point to the same address, so only the id tells the new connection apart.
        var second = await WaitForStatus("px-health", s => s.Status == "connected" && s.GatewayId != first);
        Assert.NotEqual(first, second.GatewayId);
        var registered = await WaitFor(() => SdpProxyWrapper.FindGateway("px-health"));
        Assert.NotEqual(tunnel, registered.Tunnel);
    }

    [Fact]
    public async Task FragmentedMessagesFromTheGatewayAreReassembled()
    {
        // The device and site are used without the driver, so packets go straight to
        // HandleControlPacket.
        var device = new ProxyVpnDevice(new NullProxyAutoConfig());
        var received = new TaskCompletionSource<JsonNode>();
        device.OnControlChannelMessageReceived += (_, message) => received.TrySetResult(JsonNode.Parse(Serializer.ToJson(message)));
        var site = new VpnProxySite(new VpnSite { Name = "px-fragments" }, device);

        // Over 65535 bytes, so it comes as fragments of at most 65529 bytes: [250, 8, length BE16,
        // subtype, compression, bytes left after this one BE32, data]. The last one carries 3 bytes.
        var text = new string('x', 2 * 65529 + 3 - 68);
        var data = Encoding.UTF8.GetBytes(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "display-message", ["params"] = new JsonObject { ["message"] = text } }.ToJsonString());
        for (var sent = 0; sent < data.Length;)
        {
            var block = Math.Min(65529, data.Length - sent);
            var left = data.Length - sent - block;
            // The length field counts the block plus the six header bytes after the field, so a
            // full block gives 65535, the largest 16-bit value; the bytes left are written
            // big-endian.
            byte[] packet = [250, 8, (byte)((block + 6) >> 8), (byte)(block + 6), 7, 0, (byte)(left >> 24), (byte)(left >> 16), (byte)(left >> 8), (byte)left, .. data.AsSpan(sent, block)];
            site.HandleControlPacket(packet, packet.Length, true);
            sent += block;
        }

        Assert.Equal(text, (string)(await received.Task.WaitAsync(TimeSpan.FromSeconds(5)))["params"]["message"]);
    }

    [Fact]
    public async Task ADeploymentWithoutSitesAndAServerOnlyDnsEntryFinishes()
    {
        var device = new ProxyVpnDevice(new NullProxyAutoConfig());
        var deployment = new VpnDeployment { SearchDomains = ["dns.server.10.0.0.53", "dns.server.10.0.0.53.corp"] };

        // The deployment is sent as JSON with a new client certificate and the CA PEM, and must
        // finish within 10 s.
        await device.Deploy(deployment.ToJson(), _ca.CreateClientCertificate(), _ca.Pem).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(device.IsRedeploying);
    }

    /// <summary>
    /// Wraps the JSON in the contract with the site's id.
    /// </summary>
    private void Send(string siteId, string json) =>
        _driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract { SiteId = siteId, Message = JsonDocument.Parse(json) });

    /// <summary>
    /// Each call issues a new client certificate from the test CA.
    /// </summary>
    private SiteConfig Config(Site site) => new([site], _ca.CreateClientCertificate(), _ca.Pem);

    /// <summary>
    /// Yields null until the site has a status meeting the condition, so WaitFor keeps polling.
    /// </summary>
    private Task<SiteStatus> WaitForStatus(string site, Func<SiteStatus, bool> condition) =>
        WaitFor(() => _statuses.TryGetValue(site, out var status) && condition(status) ? status : null);

    /// <summary>
    /// Polls for up to 20 s until the value is not null (or default).
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T> value)
    {
        // 400 rounds of 50 ms make the 20 s. For value types, a default such as 0 or false also
        // counts as not ready.
        for (var i = 0; i < 400; i++)
        {
            var result = value();
            if (!EqualityComparer<T>.Default.Equals(result, default))
            {
                return result;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("The condition did not come true in 20 s.");
    }
}
