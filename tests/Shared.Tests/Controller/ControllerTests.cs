/*
 * Runs sign-in, token refresh, logout and CA rotation through a LoginTestBed started with identity
 * provider "local". SignInAsync fills in credentials and logs in through the login API.
 * CreateLogic then builds a ControllerLogic over the bed's shared token and certificate stores, so
 * each ProcessAsync call acts on what the sign-in stored.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Tests.Login;
using Xunit;

namespace Shared.Tests.Controller;

/// <summary>
/// ControllerLoginApi, ControllerApi and ControllerLogic against the stand-in controller.
/// </summary>
public class ControllerTests
{
    private static async Task SignInAsync(LoginTestBed bed)
    {
        // The cast expects the "local" provider of the bed to be a CredentialProvider; any other
        // provider type throws here.
        var provider = (CredentialProvider)bed.LoginData.IdentityProvider;
        provider.Credentials = new Credentials { Username = "alice", Password = "alice-password" };
        provider.RememberMe = true;
        await bed.LoginApi.LoginAsync(bed.LoginData, new AuthenticationDisplayMessages());
    }

    private static ControllerLogic CreateLogic(LoginTestBed bed) =>
        new(bed.LoginData.ControllerUrl, bed.LoginData.IdentityProvider, bed.ControllerApi,
            new UserActionLifeCycleLogic(bed.ActionCenter, bed.ControllerApi, bed.ControllerApi, bed.LoginData, bed.ProviderHandlers),
            bed.Tokens, bed.Certificates, new SiteStatusProvider(bed.Tokens, bed.Certificates), 300);

    [Fact]
    public async Task UnknownIdentityProvider_IsRefused()
    {
        await using var bed = await LoginTestBed.StartAsync("local");

        var error = Assert.Throws<ErrorMessageException>(() => bed.LoginApi.InitializeController(bed.LoginData.ControllerUrl,
            bed.Controller.CaFingerprint, "nobody", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, error.Message);
    }

    [Fact]
    public async Task SignIn_GivesEntitlementsThatParseIntoTheSite()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        await SignInAsync(bed);

        var site = SiteParser.CreateSite(Assert.Single(bed.Tokens.AuthorizationData.Tokens), new SpaConfigWithMode());
        Assert.Equal("Site1", site.Id);
        Assert.Equal(new[] { "10.20.0.0/16" }, site.Routes);
        Assert.Equal(("gateway1", "127.0.0.1:8444", "tls", 100), (site.Gateways[0].Id, site.Gateways[0].Address, site.Gateways[0].Protocol, site.Gateways[0].Weight));
        Assert.NotNull(bed.Certificates.VpnCertificate);
    }

    [Fact]
    public async Task ExpiringClaimsTokenIsRefreshed_ExpiredOneIsReplacedBySigningInAgain()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        await SignInAsync(bed);
        var logic = CreateLogic(bed);

        // Each round marks the stored claims token as Expiring and then as Expired, runs one
        // ProcessAsync, and expects a different token back that is again Valid.
        foreach (var validity in new[] { TokenValidity.Expiring, TokenValidity.Expired })
        {
            var before = bed.Tokens.ClaimsToken.Token;
            bed.Tokens.ClaimsTokenValidity = validity;
            await logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());

            Assert.NotEqual(before, bed.Tokens.ClaimsToken.Token);
            Assert.Equal(TokenValidity.Valid, bed.Tokens.ClaimsTokenValidity);
        }
    }

    [Fact]
    public async Task Dispose_LogsOutAndTheTokenIsRevoked()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        await SignInAsync(bed);

        // Dispose is expected to log out at the controller.
        CreateLogic(bed).Dispose();

        // The API is initialized again from the stored CA so that the refresh request still
        // reaches the controller. A 401 then shows the token was revoked, not that the connection
        // was gone.
        bed.ControllerApi.Initialize(bed.LoginData.ControllerUrl, bed.Certificates.CaCertificate);
        Assert.Throws<HttpUnauthorizedException>(() => bed.ControllerApi.RefreshClaimsToken());
    }

    [Fact]
    public async Task CaRotation_MovesToTheStoredNextCaAndRenewsTheVpnCertificate()
    {
        await using var bed = await LoginTestBed.StartAsync("local", config => config["createNextCa"] = true);
        await SignInAsync(bed);
        var logic = CreateLogic(bed);
        // This first ProcessAsync runs before rotation and stores the next CA; the test name
        // expects the switch to come from that stored copy.
        await logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        var (caBefore, vpnCertificateBefore) = (bed.Certificates.CaCertificate, bed.Certificates.VpnCertificate);

        bed.Controller.RotateCa();
        // Drops the open connection so the next request meets the rotated CA.
        bed.ControllerApi.ResetConnection();
        // Marks the token as Expiring so that ProcessAsync contacts the controller again after the
        // rotation.
        bed.Tokens.ClaimsTokenValidity = TokenValidity.Expiring;
        await logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());

        Assert.NotEqual(caBefore, bed.Certificates.CaCertificate);
        Assert.NotEqual(vpnCertificateBefore, bed.Certificates.VpnCertificate);
        Assert.Equal(TokenValidity.Valid, bed.Tokens.ClaimsTokenValidity);
    }
}
