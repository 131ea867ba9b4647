/*
 * Drives GatewayLogic through a ControlChannelFactory whose channels run over a LoopbackCarrier to
 * an in-process FakeGateway for site1. Time is simulated: ProcessUntilAsync advances _now by 100 s
 * per pass and then waits 20 ms of real time so the asynchronous channel can deliver messages. The
 * gateway records requests by method, can be made silent, and answers with error codes queued by a
 * test. Together these let the tests check login, requests for fresh tokens, and remedy pushes.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Xunit;

namespace Shared.Tests.Vpn;

/// <summary>
/// GatewayLogic over the real control channel (JSON-RPC through the per-site driver channel) to an
/// in-process gateway.
/// </summary>
public class ControlChannelTests
{
    /// <summary>
    /// The factory and GatewayLogic share this provider, so a token changed here is seen by the
    /// logic.
    /// </summary>
    private readonly TokenProvider _tokens = TestTokens.CreateProvider();
    private readonly FakeRemedyConsumer _remedies = new();
    private readonly FakeGateway _gateway;
    private readonly GatewayLogic _logic;
    /// <summary>
    /// Simulated seconds, which only ever increase.
    /// </summary>
    private double _now;

    public ControlChannelTests()
    {
        var carrier = new LoopbackCarrier();
        _gateway = new FakeGateway(carrier.GatewayEndFor("site1"));
        // The 3 given here matches the version the gateway sees in the login request.
        var factory = new ControlChannelFactory(3, "site1", "gw1", "test", new VpnDriverControlChannelFactory(carrier), _remedies,
            new SiteStatusProvider(_tokens, new FakeCertificateProvider()), _tokens, new ClientAppSource(), null);
        // Two increasing retry timers, from 1 to 30 s and from 3 to 10 s. Since each pass jumps
        // 100 s, neither wait slows the tests down.
        _logic = new GatewayLogic("site1", "gw1", "test", factory, _tokens, new FakeDeviceClaims(),
            new RetryTimerIncreasing(1d, 30d), new RetryTimerIncreasing(3d, 10d));
    }

    [Fact]
    public async Task LogsInWithTheTokens()
    {
        Assert.True(await ProcessUntilAsync(() => _logic.IsConnected));

        var login = Assert.Single(_gateway.RequestsOf("login"));
        Assert.Equal("claims-jwt", (string)login["claimsToken"]);
        Assert.Equal("entitlement-jwt", (string)login["entitlementToken"]);
        // Only the prefix of the untrusted claims token is checked.
        Assert.StartsWith("ey", (string)login["untrustedClaimsToken"]);
        Assert.Equal(3, (int)login["version"]);
    }

    [Fact]
    public async Task WaitsForTheClaimsTokenBeforeLoggingIn()
    {
        // With no claims token, no login is sent in 20 passes. Once authentication data arrives,
        // the following passes log in with the new token.
        _tokens.ClaimsToken = null;
        Assert.False(await ProcessUntilAsync(() => _logic.IsConnected, 20));
        Assert.Empty(_gateway.RequestsOf("login"));

        _tokens.AuthenticationData = NewClaims("claims-jwt-2");
        Assert.True(await ProcessUntilAsync(() => _logic.IsConnected));
        Assert.Equal("claims-jwt-2", (string)Assert.Single(_gateway.RequestsOf("login"))["claimsToken"]);
    }

    [Fact]
    public async Task ALoginLeftUnansweredTimesOutAndIsSentAgain()
    {
        // The first login gets no reply. 2500 passes of 100 s go far past the request timeout, so
        // a second login is sent and this time answered.
        _gateway.Silent = true;
        Assert.True(await ProcessUntilAsync(() => _gateway.RequestsOf("login").Count == 1));
        _gateway.Silent = false;

        // After the 30 s request timeout.
        Assert.True(await ProcessUntilAsync(() => _logic.IsConnected, 2500));
        Assert.Equal(2, _gateway.RequestsOf("login").Count);
    }

    [Fact]
    public async Task UnreachableSitesAreSentAfterTheirWait()
    {
        Assert.True(await ProcessUntilAsync(() => _logic.IsConnected));

        _logic.NotifySitesUnreachableUpdated(["site2"]);
        // A single pass without advancing the clock sends nothing, because the report waits for
        // its delay.
        _logic.Process(new Time(_now));
        await Task.Delay(100);
        Assert.Empty(_gateway.RequestsOf("unreachable-sites"));

        // Later passes advance the clock, and the report is sent exactly once.
        Assert.True(await ProcessUntilAsync(() => _gateway.RequestsOf("unreachable-sites").Count == 1));
        Assert.Equal("site2", (string)_gateway.RequestsOf("unreachable-sites")[0]["sites"][0]);
    }

    [Fact]
    public async Task TextInPiecesIsSentMessageByMessage()
    {
        var carrier = new LoopbackCarrier();
        var gatewayEnd = carrier.GatewayEndFor("site2");
        // A separate channel for site2. SendMessage splits its text on newlines and keeps an
        // unfinished tail until later text completes it, so the gateway reads two whole messages.
        using var channel = new VpnDriverControlChannel(carrier, "site2");

        channel.SendMessage("{\"a\":1}\n{\"b\"");
        channel.SendMessage(":2}\n");

        Assert.Equal("{\"a\":1}", await gatewayEnd.ReadMessageAsync());
        Assert.Equal("{\"b\":2}", await gatewayEnd.ReadMessageAsync());
    }

    [Theory]
    [InlineData(5)] // claims token expired
    [InlineData(8)] // claims token revoked
    public async Task AsksForANewClaimsTokenAndLogsInWithIt(int code)
    {
        // The error reply makes the logic mark the claims token Expiring, which asks for a new
        // one. After new data arrives, the second login uses it.
        _gateway.Errors.Enqueue(code);
        Assert.True(await ProcessUntilAsync(() => _tokens.ClaimsTokenValidity == TokenValidity.Expiring));

        _tokens.AuthenticationData = NewClaims("claims-jwt-2");
        Assert.True(await ProcessUntilAsync(() => _gateway.RequestsOf("login").Count == 2 && _logic.IsConnected));
        Assert.Equal("claims-jwt-2", (string)_gateway.RequestsOf("login")[1]["claimsToken"]);
    }

    [Theory]
    [InlineData(4)] // entitlement token invalid
    [InlineData(6)] // expired
    [InlineData(7)] // revoked
    public async Task AsksForNewEntitlementTokens(int code)
    {
        _gateway.Errors.Enqueue(code);
        Assert.True(await ProcessUntilAsync(() => _tokens.EntitlementTokensValidity == TokenValidity.Expiring));
    }

    [Fact]
    public async Task LogsInAgainWhenTheGatewayHasNoSession()
    {
        _gateway.Errors.Enqueue(0);
        Assert.True(await ProcessUntilAsync(() => _gateway.RequestsOf("login").Count == 2 && _logic.IsConnected));
    }

    [Fact]
    public async Task StopsWhenTheRefreshedClaimsTokenIsInvalidToo()
    {
        // Two error 3 replies are queued. The first leads to a refresh, and the second, after the
        // new token, leaves the logic disconnected. The 20 extra passes show that no third login
        // follows.
        _gateway.Errors.Enqueue(3);
        _gateway.Errors.Enqueue(3);
        Assert.True(await ProcessUntilAsync(() => _tokens.ClaimsTokenValidity == TokenValidity.Expiring));

        _tokens.AuthenticationData = NewClaims("claims-jwt-2");
        Assert.True(await ProcessUntilAsync(() => _gateway.RequestsOf("login").Count == 2 && !_logic.IsConnected));
        await ProcessUntilAsync(() => false, 20);
        Assert.Equal(2, _gateway.RequestsOf("login").Count);
        Assert.False(_logic.IsConnected);
    }

    [Fact]
    public async Task RemedyPushReachesTheRemedyConsumer()
    {
        Assert.True(await ProcessUntilAsync(() => _logic.IsConnected));

        await _gateway.PushAsync("otp-authentication", new
        {
            message = "Enter your code", claimSuffix = "otp", providerId = Guid.Empty.ToString(), name = "Authenticator", actionIdentifier = "a1"
        });

        Assert.True(await ProcessUntilAsync(() => !_remedies.Consumed.IsEmpty));
        var remedy = Assert.IsType<RemedyOtp>(Assert.Single(_remedies.Consumed));
        Assert.Equal("Enter your code", remedy.Message);
        Assert.Equal("Authenticator", remedy.RemedyProperties.Name);
        Assert.Equal("a1", remedy.ActionIdentifier);
    }

    /// <summary>
    /// Authentication data holding only a claims token whose string and TokenId are both the given
    /// value; every other field is null, false or 0.
    /// </summary>
    private static AuthenticationData NewClaims(string token) =>
        new(new ClaimsToken(token, new ClaimsTokenInfo { TokenId = token }), null, null, null, null, null, false, false, null, 0, false);

    /// <summary>
    /// Runs passes 100 s apart (past any retry wait) until the condition holds.
    /// </summary>
    private async Task<bool> ProcessUntilAsync(Func<bool> condition, int passes = 250)
    {
        // The condition is checked before each pass, so one that already holds costs no pass. The
        // final check is returned, which lets tests assert that something did not happen by using
        // a small pass count.
        for (var i = 0; i < passes && !condition(); i++)
        {
            _logic.Process(new Time(_now += 100));
            await Task.Delay(20);
        }
        return condition();
    }
}
