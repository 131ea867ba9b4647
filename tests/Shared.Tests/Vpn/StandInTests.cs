using System.Net;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc;
using Shared.Stubs.Gateway;
using Shared.Stubs.VpnDriver;
using Xunit;

namespace Shared.Tests.Vpn;

/// <summary>
/// The client's driver link and control channel against the stand-in driver (stubs/VpnDriver)
/// and gateway (stubs/Gateway), with a CA, VPN certificate and tokens made here.
/// </summary>
public class StandInTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own folder, which DisposeAsync deletes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("h7-vpn-").FullName;
    private readonly FakeRemedyConsumer _remedies = new();
    private TestCa _ca;
    private StandInGateway _gateway;
    private StandInVpnDriver _driver;

    public async Task InitializeAsync()
    {
        _ca = new TestCa(_folder);
        File.WriteAllText(Path.Combine(_folder, "gateway.json"), """{"port":0,"controllerDataFolder":"."}""");
        File.WriteAllText(Path.Combine(_folder, "driver.json"), """{"port":0}""");

        _gateway = await StandInGateway.StartAsync(Path.Combine(_folder, "gateway.json"));
        _driver = await StandInVpnDriver.StartAsync(Path.Combine(_folder, "driver.json"));
    }

    public async Task DisposeAsync()
    {
        // The driver is stopped before the gateway.
        await _driver.DisposeAsync();
        await _gateway.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task LogsInToTheGatewayThroughTheDriverAndReceivesARemedy()
    {
        var logins = 0;
        // Counts only login requests; every other method adds zero.
        _gateway.RequestReceived += (method, _) => logins += method == "login" ? 1 : 0;
        var tokens = new TokenProvider { ClaimsToken = new ClaimsToken(_ca.Sign("c1"), new ClaimsTokenInfo { TokenId = "c1" }) };
        var site = new SiteInfo
        {
            Name = "site1", ApiVersion = 3,
            Gateways = new List<GatewayInfo> { new() { Name = "gw1", Host = $"127.0.0.1:{_gateway.Port}", Weight = 1 } }
        };
        tokens.AuthorizationData = new AuthorizationData
        {
            Tokens = new List<EntitlementToken>
            {
                new(_ca.Sign("e1"), new TokenInfo("e1", null, "10.0.0.2", null), site, new SiteEntitlements("site1", new List<EntitlementContract>()))
            }
        };
        var certificates = new FakeCertificateProvider { VpnCertificate = _ca.CreateClientCertificate(), CaCertificate = _ca.Pem };
        var sites = new SiteStatusProvider(tokens, certificates);
        // Builds site status from the tokens before the driver logic first reads it.
        sites.UpdateSiteConfig();
        var vpnDriver = new JsonRpcVpnDriver(new VpnDriverCommunication(new SocketTextCommunicationFactory(new IPEndPoint(IPAddress.Loopback, _driver.Port))));
        var driverLogic = new VpnDriverLogic(vpnDriver, new RetryTimer(1d), sites, certificates);
        var factory = new ControlChannelFactory(3, "site1", "gw1", "test", new VpnDriverControlChannelFactory(vpnDriver), _remedies, sites, tokens,
            new ClientAppSource(), null);
        using var gatewayLogic = new GatewayLogic("site1", "gw1", "test", factory, tokens, new FakeDeviceClaims(),
            new RetryTimerIncreasing(1d, 30d), new RetryTimerIncreasing(3d, 10d));

        var now = 0d;
        // Runs at most 300 rounds. Each round advances the test clock by 100 and waits 50 ms of
        // real time, so the loop gives up after about 15 seconds.
        for (var i = 0; i < 300 && !gatewayLogic.IsConnected; i++)
        {
            driverLogic.Process(new Time(now += 100));
            // The gateway logic is driven only once the driver reports site1 connected, because
            // its control channel goes through the same driver. Until then, only the driver logic
            // runs.
            if (sites.Sites.Statuses.GetValueOrDefault("site1")?.SiteState == SiteState.Connected)
            {
                // Uses the same timestamp the driver logic got in this round.
                gatewayLogic.Process(new Time(now));
            }
            await Task.Delay(50);
        }
        Assert.True(gatewayLogic.IsConnected);
        // Exactly one login, so connecting must not have logged in twice.
        Assert.Equal(1, logins);

        await _gateway.PushAsync("display-message", JsonNode.Parse("""{"message":"Hello from the gateway","actionIdentifier":"a1"}"""));
        // Polls up to 100 times at 50 ms, about five seconds, for the pushed message to reach the
        // remedy consumer.
        for (var i = 0; i < 100 && _remedies.Consumed.IsEmpty; i++)
        {
            await Task.Delay(50);
        }
        // Assert.Single also fails if more than one remedy was consumed.
        Assert.Equal("Hello from the gateway", Assert.IsType<RemedyDisplayMessage>(Assert.Single(_remedies.Consumed)).Message);
        driverLogic.Dispose();
    }
}
