/*
 * Drives sign-in flows beyond plain credentials through JSON-RPC calls on a UI connection to an
 * RpcTestBed: browser-based SAML and OIDC login, a TOTP step, a message of the day, a profile
 * configuration pushed by the controller, and failover within a controller-defined profile group.
 * Each test starts its own bed and registers a profile with setProvidedUrl. It then waits on the
 * bed until the expected pending action is there and not authenticating, answers that action by
 * RPC, and polls the connection status. SignInAsync builds on CreateProfileAsync, and every test
 * except the failover one gets its UI connection through these helpers.
 */
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Stubs.Controller;
using Shared.Tests.Login;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.Rpc;

/// <summary>
/// Sign-in methods and prompts other than plain credentials, through the UI's endpoints and the running service.
/// </summary>
public class SignInMethodsTests
{
    /// <summary>
    /// Every endpoint call is read back as a ContractResult so tests can assert its Success flag;
    /// the params array becomes the positional JSON-RPC arguments.
    /// </summary>
    private static Task<ContractResult> CallAsync(JsonRpc ui, string method, params object?[] arguments) =>
        ui.InvokeAsync<ContractResult>(method, arguments);

    /// <summary>
    /// Opens a fresh UI connection and registers a profile named Office for the given identity
    /// provider; in these tests "local" leads to a credentials prompt, while "saml" and "oidc" lead
    /// to an external login. The test fails at once if the endpoint reports no success.
    /// </summary>
    private static async Task<JsonRpc> CreateProfileAsync(RpcTestBed bed, string provider = "local")
    {
        var ui = bed.Connect();
        Assert.True((await CallAsync(ui, "setProvidedUrl", bed.ProfileUrl("Office", provider))).Success);
        return ui;
    }

    /// <summary>
    /// Ends once the credentials are accepted, not once the session is connected; callers wait for
    /// later prompts or the status themselves.
    /// </summary>
    private static async Task<JsonRpc> SignInAsync(RpcTestBed bed)
    {
        var ui = await CreateProfileAsync(bed);
        // The credentials are sent only after the credentials prompt is pending and no longer
        // authenticating.
        await bed.WaitForAsync(() => bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        Assert.True((await CallAsync(ui, "loginCredentials", "alice", "alice-password")).Success);
        return ui;
    }

    /// <summary>
    /// Runs once per external identity provider; both take the same link-and-callback path.
    /// </summary>
    [Theory]
    [InlineData("saml")]
    [InlineData("oidc")]
    public async Task LoginSaml_TheBrowserFollowsTheLink_AndTheSessionConnects(string provider)
    {
        await using var bed = await RpcTestBed.StartAsync();
        // Completed from the status provider's SAML link event; TrySetResult lets a repeated event
        // pass without throwing.
        var link = new TaskCompletionSource<string>();
        bed.StatusProvider.OnSendSamlLink += (url, _) => link.TrySetResult(url);
        var ui = await CreateProfileAsync(bed, provider);
        await bed.WaitForAsync(() => bed.Pending<ExternalLoginAction>() is { Authenticating: false });

        // Starts the external login; the link arrives asynchronously through the event handler
        // registered above.
        Assert.True((await CallAsync(ui, "loginSaml")).Success);

        // The browser: the sign-in page with the user's password, then its redirect to the loopback callback.
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        });
        // Waits up to 30 seconds for the link, then appends the user's name and password as query
        // parameters, as a browser submitting the sign-in page would. Because AllowAutoRedirect is
        // false, the answer is the redirect itself.
        var page = await browser.GetAsync(await link.Task.WaitAsync(TimeSpan.FromSeconds(30)) + "&username=alice&password=alice-password");
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        // Following the Location header by hand delivers the result to the loopback callback, and
        // only after that can the session connect.
        Assert.True((await browser.GetAsync(page.Headers.Location)).IsSuccessStatusCode);
        // Connecting after the callback gets the longer limit of 60.
        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, 60);
    }

    [Fact]
    public async Task LoginMfaCode_WithTheTotpCode_Connects()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = await CreateProfileAsync(bed);
        await bed.WaitForAsync(() => bed.Pending<CredentialsLoginAction>() is { Authenticating: false });

        // bob's credentials are accepted but lead to an OTP onboarding prompt instead of a
        // connection.
        Assert.True((await CallAsync(ui, "loginCredentials", "bob", "bob-password")).Success);
        await bed.WaitForAsync(() => bed.Pending<OnBoardingOtpAction>() is { Authenticating: false });
        // LoginTestBed.Totp computes the code from the secret at call time, so it is valid for the
        // current time step.
        Assert.True((await CallAsync(ui, "loginMfaCode", LoginTestBed.Totp("JBSWY3DPEHPK3PXP"))).Success);

        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, 60);
    }

    [Fact]
    public async Task MessageOfTheDay_IsAnsweredThroughRespondMotd()
    {
        // The messageOfTheDay key in the controller config makes sign-in stop at a message prompt
        // carrying this text.
        await using var bed = await RpcTestBed.StartAsync(config => config["messageOfTheDay"] = "Welcome to the office");
        var ui = await SignInAsync(bed);

        // The prompt appears only after the credentials have been processed, hence the wait before
        // reading it.
        await bed.WaitForAsync(() => bed.Pending<MessageOfTheDayAction>() != null, 60);
        var motd = bed.Pending<MessageOfTheDayAction>()!;
        Assert.Equal("Welcome to the office", motd.Message);
        // The prompt's Id identifies which prompt respondMotd answers.
        Assert.True((await CallAsync(ui, "respondMotd", motd.Id)).Success);

        // Both conditions together show that the answered prompt is gone and that the session went
        // on to connect.
        await bed.WaitForAsync(() => bed.Pending<MessageOfTheDayAction>() == null
                                     && bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, 60);
    }

    [Fact]
    public async Task ProfileConfigurationFromTheController_IsAppliedThroughRespondProfileConfigurationUpdate()
    {
        await using var bed = await RpcTestBed.StartAsync();
        // ControlledByAdmin with two profiles makes the controller push a configuration after
        // sign-in: the Office profile as registered, plus a Branch profile that uses saml.
        bed.Controller.Config.ProfileSettings = new ProfileSettingsContract
        {
            ControlledByAdmin = true, Profiles = { bed.ProfileUrl("Office"), bed.ProfileUrl("Branch", "saml") }
        };
        var ui = await SignInAsync(bed);

        await bed.WaitForAsync(() => bed.Pending<ProfileConfigurationUpdateAction>() != null, 60);
        Assert.True((await CallAsync(ui, "respondProfileConfigurationUpdate", bed.Pending<ProfileConfigurationUpdateAction>()!.Id)).Success);

        // Order() makes the check independent of list order: the applied configuration must leave
        // exactly Branch and Office.
        await bed.WaitForAsync(() => bed.SetupLogic.ListProfiles().Select(profile => profile.Name).Order()
            .SequenceEqual(new[] { "Branch", "Office" }));
        // Once the update has been applied, its prompt is no longer pending.
        Assert.Null(bed.Pending<ProfileConfigurationUpdateAction>());
        // The existing Office session must stay current and connect, rather than being replaced by
        // Branch.
        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected
                                     && bed.Sessions.CurrentSessionLogic.Profile.Name == "Office");
    }

    [Fact]
    public async Task ProfilesGroupedByTheController_FailOverToTheFallback_WithoutARestart()
    {
        await using var bed = await RpcTestBed.StartAsync();
        // A second controller is started from the controller.json beside the bed's controller
        // folder, and its first gateway is pointed at the bed's gateway so that both controllers
        // use the same gateway.
        var preferred = await StandInController.StartAsync(Path.Combine(Path.GetDirectoryName(bed.ControllerFolder)!, "controller.json"));
        preferred.Config.Sites[0].Gateways[0].Port = bed.Gateway.Port;
        // Builds a local-provider profile URL for a controller, with grouping appended; for
        // example, Url(preferred, "&group=g&weight=1") ends in
        // identityProvider=local&group=g&weight=1.
        string Url(StandInController controller, string grouping = "") =>
            $"{controller.Url}?caFingerprint={controller.CaFingerprint}&identityProvider=local{grouping}";
        // The preferred controller lists itself at weight 1 and the bed's controller at weight 0,
        // both in group g.
        preferred.Config.ProfileSettings = new ProfileSettingsContract
        {
            ControlledByAdmin = true, Profiles = { Url(preferred, "&group=g&weight=1"), Url(bed.Controller, "&group=g&weight=0") }
        };
        var ui = bed.Connect();
        // Both profiles are first added without a group; the second call makes the preferred
        // controller's session current, as the wait below checks.
        Assert.True((await CallAsync(ui, "setProvidedUrl", Url(bed.Controller))).Success);
        Assert.True((await CallAsync(ui, "setProvidedUrl", Url(preferred))).Success);
        await bed.WaitForAsync(() => bed.Sessions.CurrentSessionLogic?.Profile.ControllerUrl.Url == preferred.Url
                                     && bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        Assert.True((await CallAsync(ui, "loginCredentials", "alice", "alice-password")).Success);
        // The grouped configuration comes from the preferred controller once alice has signed in
        // there.
        await bed.WaitForAsync(() => bed.Pending<ProfileConfigurationUpdateAction>() != null, 60);
        Assert.True((await CallAsync(ui, "respondProfileConfigurationUpdate", bed.Pending<ProfileConfigurationUpdateAction>()!.Id)).Success);

        // The sessions are rebuilt with the grouped profiles; the preferred one's controller then goes away.
        await bed.WaitForAsync(() => bed.Sessions.CurrentSessionLogic?.Profile.Grouping?.Name == "g"
                                     && bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        // The grouped sessions are back at the credentials prompt. Stopping the preferred
        // controller now means the next login cannot reach it, and the wait below expects the
        // weight 0 profile to take over.
        await preferred.StopAsync();
        Assert.True((await CallAsync(ui, "loginCredentials", "alice", "alice-password")).Success);

        await bed.WaitForAsync(() => bed.Sessions.CurrentSessionLogic?.Profile.Grouping?.Weight == 0
                                     && bed.Pending<CredentialsLoginAction>() is { Authenticating: false }, 60);
        // The fallback session asks for credentials again before it connects.
        Assert.True((await CallAsync(ui, "loginCredentials", "alice", "alice-password")).Success);
        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, 60);
    }
}
