/*
 * Exercises the UI's JSON-RPC endpoints end to end. Each test starts an RpcTestBed, connects a UI
 * client and invokes methods by name. It then checks the effect on the profile store, the
 * sessions, the status provider or the stored settings. SignInAsync builds on CreateProfileAsync:
 * it creates a profile, waits for the credentials step, answers it and waits for Connected. The
 * service runs on its own loop, so most outcomes are awaited with WaitForAsync instead of being
 * asserted right after the call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.Rpc;

/// <summary>
/// The UI's endpoints, called over JSON-RPC as the UI calls them, reaching the running service and the stand-ins.
/// </summary>
public class EmpowerRpcServiceTests
{
    /// <summary>
    /// Every endpoint called through this answers with a ContractResult. The params array is sent
    /// as the request's positional arguments.
    /// </summary>
    private static Task<ContractResult> CallAsync(JsonRpc ui, string method, params object?[] arguments) =>
        ui.InvokeAsync<ContractResult>(method, arguments);

    /// <summary>
    /// Creates the profile through setProvidedUrl and looks up its id by name. Single throws if two
    /// profiles share a name, so each test gives its profiles distinct names.
    /// </summary>
    private static async Task<string> CreateProfileAsync(RpcTestBed bed, JsonRpc ui, string name, string provider = "local")
    {
        Assert.True((await CallAsync(ui, "setProvidedUrl", bed.ProfileUrl(name, provider))).Success);
        return bed.SetupLogic.ListProfiles().Single(profile => profile.Name == name).ExtractedId;
    }

    private static async Task<JsonRpc> SignInAsync(RpcTestBed bed)
    {
        var ui = bed.Connect();
        await CreateProfileAsync(bed, ui, "Office");
        // The pattern { Authenticating: false } fails on null, so this waits for the credentials
        // step to exist and also to have stopped authenticating.
        await bed.WaitForAsync(() => bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        Assert.True((await CallAsync(ui, "loginCredentials", "alice", "alice-password")).Success);
        // Reaching Connected gets 60 seconds, twice WaitForAsync's default of 30.
        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, 60);
        return ui;
    }

    [Fact]
    public async Task ProfileFromUrl_IsCreatedAndSelected_BadUrlsAreRefused()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = bed.Connect();

        Assert.True((await CallAsync(ui, "validateUrl", bed.ProfileUrl("Office"))).Success);
        // An invalid URL is reported through a non-empty Error on the result, not through an
        // exception.
        Assert.False(string.IsNullOrEmpty((await CallAsync(ui, "validateUrl", "not a url")).Error));
        Assert.False((await CallAsync(ui, "setMimeUrl", "not a url", true)).Success);
        // The refused setMimeUrl call left no profile behind.
        Assert.Empty(bed.SetupLogic.ListProfiles());

        Assert.True((await CallAsync(ui, "setMimeUrl", bed.ProfileUrl("Office"), true)).Success);
        Assert.Equal("Office", Assert.Single(bed.SetupLogic.ListProfiles()).Name);
        // After an accepted MIME URL, the service is marked to log in automatically, and the new
        // profile becomes the current session's profile.
        Assert.True(bed.StatusProvider.ShouldAutoLogin);
        await bed.WaitForAsync(() => bed.Sessions.CurrentSessionLogic?.Profile.Name == "Office");
    }

    [Fact]
    public async Task ProfileSwitchAndRemoval_ReachTheSessions()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = bed.Connect();
        var first = await CreateProfileAsync(bed, ui, "First");
        var second = await CreateProfileAsync(bed, ui, "Second", "saml");
        // The most recently created profile, "Second", becomes current, so the switch below has a
        // real change to make.
        await bed.WaitForAsync(() => bed.Sessions.CurrentSessionLogic?.Profile.ExtractedId == second);

        Assert.True((await CallAsync(ui, "setProfile", first)).Success);
        await bed.WaitForAsync(() => bed.Sessions.CurrentSessionLogic?.Profile.ExtractedId == first);
        Assert.True((await CallAsync(ui, "removeProfile", second)).Success);
        await bed.WaitForAsync(() => bed.SetupLogic.ListProfiles().Count == 1);
        // Once removed, the id no longer resolves, so selecting it fails.
        Assert.False((await CallAsync(ui, "setProfile", second)).Success);
    }

    [Fact]
    public async Task CredentialsSignIn_ReachesAConnectedSession()
    {
        await using var bed = await RpcTestBed.StartAsync();
        await SignInAsync(bed);

        // A completed sign-in leaves no pending consumer actions.
        Assert.Empty(bed.StatusProvider.GetPendingConsumerActions());
        // With the driver in sync and the gateway logged in, nothing is left to do.
        await bed.WaitForAsync(() => ((SessionLogic)bed.Sessions.CurrentSessionLogic!).Status == LogicStatus.Idle);
    }

    [Fact]
    public async Task GatewayRemedy_IsAnsweredThroughRespondMessage()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = await SignInAsync(bed);

        await bed.Gateway.PushAsync("display-message",
            JsonNode.Parse("""{"message":"Hello from the gateway","actionIdentifier":"m1"}"""));
        // The push's actionIdentifier "m1" becomes the id that respondMessage answers.
        await bed.WaitForAsync(() => bed.Pending<DisplayMessageAction>() != null);

        Assert.True((await CallAsync(ui, "respondMessage", "m1")).Success);
        await bed.WaitForAsync(() => bed.Pending<DisplayMessageAction>() == null);
        // The message was already answered and removed, so a second answer with "m1" fails.
        Assert.False((await CallAsync(ui, "respondMessage", "m1")).Success);
    }

    [Fact]
    public async Task SettingsSetters_ArePersisted()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = bed.Connect();

        // Each setter is called with true.
        foreach (var setter in new[] { "setAutoStart", "setAutoSaml", "setKeepCredentials", "setPinCaching" })
        {
            Assert.True((await CallAsync(ui, setter, true)).Success);
        }

        // A fresh SettingsManager reads the client folder, which shows that the values reached
        // storage and were not held only in the running service.
        var stored = new SettingsManager(bed.ClientFolder);
        Assert.True(stored.AutoStart && stored.AutoSaml && stored.KeepCredentials && stored.PinCaching);
        // KeepCredentials is also mirrored into the live AppSettings.
        Assert.True(bed.StatusProvider.AppSettings.KeepCredentials);
    }

    [Fact]
    public async Task SuspendResumeAndLogout_ChangeTheSession()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = await SignInAsync(bed);

        await ui.InvokeAsync("suspendAsync");
        // Suspension is visible as soon as the call returns, while resuming is awaited below.
        Assert.True(bed.StatusProvider.Suspended);
        await ui.InvokeAsync("resume");
        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected);
        await ui.InvokeAsync("logout");
        await bed.WaitForAsync(() => bed.Pending<CredentialsLoginAction>() != null);
        // Logout brings back the credentials step and returns the status to Idle.
        Assert.Equal(ConnectionStatus.Idle, bed.StatusProvider.ConnectionStatus);
        // Before the next sign-in there is nothing but the session details to resume.
        await ui.InvokeAsync("resume");
    }

    [Fact]
    public async Task NetworkIdleBeyondTheControllersTimeout_SignsOut()
    {
        await using var bed = await RpcTestBed.StartAsync(config =>
        {
            // One minute of allowed inactivity, with network idleness counted because of the flag
            // below.
            config["inactivityTimeoutMinutes"] = 1;
            config["networkInactivityTimeoutEnabled"] = true;
        });
        await SignInAsync(bed);
        ErrorMessage? shown = null;
        // Captures the logout error of the first credentials step that carries one; ??= keeps that
        // first value and ignores later updates.
        bed.StatusProvider.OnPendingConsumerActionsUpdated += () => shown ??= bed.Pending<CredentialsLoginAction>()?.LogoutErrorMessage;

        // Reports 120 seconds of network idleness, two minutes, which exceeds the one-minute
        // timeout.
        await bed.Driver.SendNetworkIdleStatusAsync(120);

        await bed.WaitForAsync(() => shown.HasError());
        Assert.Equal(ConnectionStatus.Idle, bed.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public async Task GetEntitlements_GivesTheSessionsEntitlements()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var ui = bed.Connect();
        // With no session yet, the entitlements come back as an empty JSON array.
        Assert.Equal("[]", (await ui.InvokeAsync<JsonElement>("getEntitlements")).GetRawText());

        await SignInAsync(bed);

        // After sign-in the list includes the entitlement named Intranet.
        Assert.Contains("Intranet", (await ui.InvokeAsync<JsonElement>("getEntitlements")).GetRawText());
    }

    [Fact]
    public async Task WebClient_IsRefusedWithMinus10_OnAGuardedEndpoint()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var profile = await CreateProfileAsync(bed, bed.Connect(), "Office");

        // The profile is created over a normal connection, then removal is attempted over a
        // connection marked as web.
        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => bed.Connect(isWeb: true).InvokeAsync<object>("removeProfile", profile));

        // The refusal arrives as a JSON-RPC error with code -10 and the message "Not allowed", and
        // the profile is still there.
        Assert.Equal(-10, refused.ErrorCode);
        Assert.Equal("Not allowed", refused.Message);
        Assert.Single(bed.SetupLogic.ListProfiles());
    }
}
