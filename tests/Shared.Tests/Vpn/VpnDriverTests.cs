/*
 * Tests VpnDriverLogic end to end over a TCP loopback link to FakeDriver, with a new driver and a
 * new logic for each test instance. The constructor builds site status from TestTokens before
 * creating the logic. Each test starts with a Process call, after which the client connects and
 * deploys. The tests then check recorded driver calls or push driver notifications, polling until
 * the client reacts. Timestamps come from the real clock, except in the gateway test, which feeds
 * its own.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication.Rpc;
using Xunit;

namespace Shared.Tests.Vpn;

/// <summary>
/// VpnDriverLogic over the JSON-RPC driver link (VpnDriverCommunication) to a driver on a loopback
/// port.
/// </summary>
public class VpnDriverTests : IDisposable
{
    private readonly FakeDriver _driver = new();
    private readonly FakeCertificateProvider _certificates = new();
    private readonly TokenProvider _tokens = TestTokens.CreateProvider();
    private readonly SiteStatusProvider _sites;
    private readonly JsonRpcVpnDriver _vpnDriver;
    private readonly VpnDriverLogic _logic;

    public VpnDriverTests()
    {
        _sites = new SiteStatusProvider(_tokens, _certificates);
        // Fills the site config from the tokens; the deploy test expects site1 to be present after
        // the first Process.
        _sites.UpdateSiteConfig();
        _vpnDriver = new JsonRpcVpnDriver(new VpnDriverCommunication(new SocketTextCommunicationFactory(_driver.EndPoint)));
        _logic = new VpnDriverLogic(_vpnDriver, new RetryTimer(1d), _sites, _certificates);
    }

    public void Dispose()
    {
        // The logic is disposed before the driver it talks to.
        _logic.Dispose();
        _driver.Dispose();
    }

    [Fact]
    public async Task DeploysTheSitesAndAppliesTheirStatusAndAllocatedIps()
    {
        (bool Connected, string Ip4, string Ip6) update = default;
        // Keeps the last status the logic reported; Ip4 stays null until a status arrives.
        _logic.OnVpnStatusUpdated += (connected, ip4, ip6) => update = (connected, ip4, ip6);

        _logic.Process(Time.GetTimeInSecondsSinceStart());
        // The deploy parameters carry a sites array, and site1 is its first entry, with the values
        // from TestTokens.
        var site = (await _driver.WaitForAsync("deploy")).GetProperty("sites")[0];
        Assert.Equal("site1", site.GetProperty("id").GetString());
        Assert.Equal("10.0.0.2", site.GetProperty("allocatedIpv4").GetString());
        Assert.Equal("127.0.0.1", site.GetProperty("gateways")[0].GetProperty("address").GetString());

        // A status notification in the driver's shape: status and gateway id for each site, keyed
        // by site id, plus the client's two addresses.
        await _driver.NotifyAsync("status", new
        {
            sites = new Dictionary<string, object> { ["site1"] = new { status = "connected", gatewayId = "gw1" } },
            ip4 = "10.0.0.2",
            ip6 = "fd00::2"
        });
        // Waits on Ip4 because it is the field that changes from its default once a status
        // arrives.
        Assert.True(await WaitAsync(() => update.Ip4 != null));
        Assert.Equal((true, "10.0.0.2", "fd00::2"), update);

        // The site-state checks follow a further Process call, not just the notification.
        _logic.Process(Time.GetTimeInSecondsSinceStart());
        Assert.Equal(SiteState.Connected, _sites.Sites.Statuses["site1"].SiteState);
        Assert.Equal("gw1", _sites.Sites.Statuses["site1"].GatewayId);
    }

    [Fact]
    public async Task BadClientCertificateForcesVpnCertificateRenewal()
    {
        _logic.Process(Time.GetTimeInSecondsSinceStart());
        await _driver.WaitForAsync("deploy");

        // Code 1 with this message is the driver error the test treats as a bad client
        // certificate.
        await _driver.NotifyAsync("error", new { code = 1, message = "bad client certificate" });

        // Passes once the logic has set the provider's force-update flag to VpnCert.
        Assert.True(await WaitAsync(() => _certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert));
    }

    [Fact]
    public async Task DroppedGatewaysAreSentToTheDriver()
    {
        _logic.Process(Time.GetTimeInSecondsSinceStart());
        await _driver.WaitForAsync("deploy");

        // Marks gw1 of site1 as dropped; the following Process is what sends it to the driver.
        _sites.AddDisconnectedGateway(new DisconnectedGateway("site1", "gw1"));
        _logic.Process(Time.GetTimeInSecondsSinceStart());

        var gateway = (await _driver.WaitForAsync("disconnect"));
        // Compared as raw text, so the property names, their order and the fixed id must all match
        // exactly.
        Assert.Equal("""{"id":"staticid","site-id":"site1","gw-id":"gw1"}""", gateway.GetRawText());
    }

    [Fact]
    public async Task AGatewayLogsInThroughTheDriversSendTo()
    {
        // The gateway end is created before any send-to arrives, so the driver routes the client's
        // login to this FakeGateway.
        var gateway = new FakeGateway(_driver.GatewayEndFor("site1"));
        _logic.Process(Time.GetTimeInSecondsSinceStart());
        var factory = new ControlChannelFactory(3, "site1", "gw1", "test", new VpnDriverControlChannelFactory(_vpnDriver),
            new FakeRemedyConsumer(), _sites, _tokens, new ClientAppSource(), null);
        using var gatewayLogic = new GatewayLogic("site1", "gw1", "test", factory, _tokens, new FakeDeviceClaims(),
            new RetryTimerIncreasing(1d, 30d), new RetryTimerIncreasing(3d, 10d));

        var now = 0d;
        // The condition also drives the gateway logic, moving its clock forward by 100 on each
        // poll; WaitAsync evaluates it once more after the loop.
        Assert.True(await WaitAsync(() =>
        {
            gatewayLogic.Process(new Time(now += 100));
            return gatewayLogic.IsConnected;
        }));
        // Exactly one login, despite the repeated Process calls.
        Assert.Single(gateway.RequestsOf("login"));
        // The earliest send-to recorded is the client's first control-channel message.
        var sendTo = await _driver.WaitForAsync("send-to");
        Assert.Equal("staticid", sendTo.GetProperty("id").GetString());
        Assert.Equal("site1", sendTo.GetProperty("siteId").GetString());
    }

    private static async Task<bool> WaitAsync(Func<bool> condition)
    {
        // Checks up to 250 times, 20 ms apart, which is about five seconds.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        // Checked once more, so a condition that turned true during the last delay still counts.
        return condition();
    }
}
