/*
 * Drives gateway pushes through the running service. First a sign-in records every request that
 * StandInGateway receives. Then each test pushes a control-channel message and waits for its
 * effect. That effect shows up in the controller's data folder, in the pending UI actions or in
 * later gateway requests. SentClaims decodes the claims token of the latest matching recorded
 * request, so a test can compare claims from before and after a push.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Tests.Login;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.Rpc;

/// <summary>
/// What the gateway pushes over the control channel, through the running service to the controller, the UI and back.
/// </summary>
public class GatewayPushTests
{
    /// <summary>
    /// The same secret is written into the first user's controller settings and passed to
    /// LoginTestBed.Totp, so the generated codes are the ones the controller expects.
    /// </summary>
    private const string OtpSecret = "JBFHX9CSUMMI2IFV";

    /// <summary>
    /// Signs alice in (with the on-boarding code when she has an OTP secret); the gateway's requests are recorded.
    /// </summary>
    private static async Task<(JsonRpc Ui, ConcurrentQueue<(string Method, JsonNode Params)> Requests)> SignInAsync(RpcTestBed bed, bool otp = false)
    {
        var requests = new ConcurrentQueue<(string, JsonNode)>();
        // The handler is attached before connecting, so the first login request is recorded too.
        // DeepClone stores each parameter node as it was received, and absent parameters are
        // queued as null.
        bed.Gateway.RequestReceived += (method, parameters) => requests.Enqueue((method, parameters?.DeepClone()));
        var ui = bed.Connect();
        Assert.True((await ui.InvokeAsync<ContractResult>("setProvidedUrl", bed.ProfileUrl("Office"))).Success);
        await bed.WaitForAsync(() => bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        Assert.True((await ui.InvokeAsync<ContractResult>("loginCredentials", "alice", "alice-password")).Success);
        if (otp)
        {
            // With an OTP secret, the first sign-in stops at an on-boarding OTP step, which is
            // answered with the current code.
            await bed.WaitForAsync(() => bed.Pending<OnBoardingOtpAction>() != null);
            Assert.True((await ui.InvokeAsync<ContractResult>("loginMfaCode", LoginTestBed.Totp(OtpSecret))).Success);
        }

        // Connected alone is not enough: the wait also needs a recorded "login" request, so that
        // SentClaims has a token to read.
        await bed.WaitForAsync(() => bed.StatusProvider.ConnectionStatus == ConnectionStatus.Connected && requests.Any(r => r.Item1 == "login"), 60);
        return (ui, requests);
    }

    /// <summary>
    /// The payload of the claims token the last request of those methods carried to the gateway.
    /// </summary>
    private static JsonNode? SentClaims(ConcurrentQueue<(string Method, JsonNode Params)> requests, params string[] methods) =>
        requests.LastOrDefault(r => methods.Contains(r.Method) && r.Params?["claimsToken"] != null).Params?["claimsToken"] is { } token
            ? JsonNode.Parse(Base64Url.DecodeFromChars(((string)token!).Split('.')[1]))
            : null;

    [Fact]
    public async Task OtpRemedy_AnsweredWithTheCode_RenewsTheClaimsTokenWithTheSuffix()
    {
        // Sets otpSecret on the first configured user.
        await using var bed = await RpcTestBed.StartAsync(config => config["users"]![0]!["otpSecret"] = OtpSecret);
        var (ui, requests) = await SignInAsync(bed, otp: true);

        await bed.Gateway.PushAsync("otp-authentication", JsonNode.Parse("""
            {"message":"Enter your code","claimSuffix":"otp-remedy","providerId":"7d7b5c3e-1f0a-4b59-9f43-3f8f4a1c2b01","name":"local","actionIdentifier":"r1"}
            """));
        // Waits for the OTP step carrying the push's actionIdentifier "r1".
        await bed.WaitForAsync(() => bed.Pending<OtpAction>()?.Id == "r1");
        Assert.True((await ui.InvokeAsync<ContractResult>("respondMfaCode", "r1", LoginTestBed.Totp(OtpSecret))).Success);

        // The renewed token may arrive in either an update-tokens or a login request. Its remedies
        // must include "otp-remedy", the claimSuffix of the push.
        await bed.WaitForAsync(() => SentClaims(requests, "update-tokens", "login")?["remedies"]?.ToJsonString().Contains("otp-remedy") == true);
        await bed.WaitForAsync(() => bed.Pending<OtpAction>() == null);
    }

    [Fact]
    public async Task SendLogs_UploadsTheZipToTheController()
    {
        await using var bed = await RpcTestBed.StartAsync();
        await SignInAsync(bed);

        await bed.Gateway.PushAsync("send-logs", JsonNode.Parse("""{"id":"logs-1","hostname":"gateway1"}"""));

        // The upload is named after the push's id: "logs-1" becomes logs/logs-1.zip under the
        // controller's data folder.
        await bed.WaitForAsync(() => File.Exists(Path.Combine(bed.ControllerFolder, "logs", "logs-1.zip")));
    }

    [Fact]
    public async Task AppUpdate_GivesAShortcut_AndTriggeringItWithoutADesktopIsReported()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var (ui, _) = await SignInAsync(bed);

        await bed.Gateway.PushAsync("app-update", JsonNode.Parse("""[{"wiki":{"uri":"https://wiki.intranet.test/"}}]"""));
        // The pushed array registers a shortcut keyed "wiki" with its URI.
        await bed.WaitForAsync(() => bed.StatusProvider.AppShortcutStore.Find("wiki") != null);
        Assert.Equal("https://wiki.intranet.test/", bed.StatusProvider.AppShortcutStore.Find("wiki")!.Uri);

        // No desktop here to open the URL: the service records an unsupported-shortcut prompt for the site.
        Assert.True((await ui.InvokeAsync<ContractResult>("appTriggered", "wiki")).Success);
        // The prompt names "Site1" as its source, and triggering a key that was never pushed
        // fails.
        Assert.Equal("Site1", bed.Pending<UnsupportedShortcutAction>()?.Source);
        Assert.False((await ui.InvokeAsync<ContractResult>("appTriggered", "unknown")).Success);
    }

    [Fact]
    public async Task TokenRevocation_OfTheClaimsToken_BringsANewOneToTheGateway()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var (_, requests) = await SignInAsync(bed);
        // The jti claim of the token sent with the first login is the one that gets revoked.
        var revoked = (string)SentClaims(requests, "login")!["jti"]!;

        // In this $$ raw string, {{revoked}} is interpolated and single braces stay literal JSON.
        await bed.Gateway.PushAsync("token-revocation", JsonNode.Parse($$"""{"id":"{{revoked}}","reason":"revoked","timeLeft":0}"""));

        // Done once the latest login or update-tokens request carries a jti that differs from the
        // revoked one.
        await bed.WaitForAsync(() => SentClaims(requests, "login", "update-tokens")?["jti"] is { } id && (string)id! != revoked);
    }

    [Fact]
    public async Task SessionRemoved_LogsInAgain()
    {
        await using var bed = await RpcTestBed.StartAsync();
        var (_, requests) = await SignInAsync(bed);
        // Counts the logins so far, so the wait below requires at least one more after the push.
        var logins = requests.Count(r => r.Method == "login");

        await bed.Gateway.PushAsync("session-removed", JsonNode.Parse("""{"reason":"removed by the administrator"}"""));

        await bed.WaitForAsync(() => requests.Count(r => r.Method == "login") > logins);
    }
}
