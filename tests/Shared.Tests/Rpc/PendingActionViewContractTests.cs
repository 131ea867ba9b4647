/*
 * Serializes the view that PendingActionViewContract.From builds for an action and checks which
 * fields reach the UI. Titles, group ids, remedy properties, flags, usernames and certificate
 * lists appear. Every secret set on an action, such as a password, OTP, PIN or certificate PIN,
 * contains "hidden", so a single substring check per view proves it is left out. The signing
 * delegate is also checked to be absent.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Rpc;

/// <summary>
/// What a pending step shows the UI of the action behind it.
/// </summary>
public class PendingActionViewContractTests
{
    /// <summary>
    /// The non-null assertion expects every action to map to a JSON object.
    /// </summary>
    private static JsonObject View(IAction action) => JsonSerializer.SerializeToNode(PendingActionViewContract.From(action))!.AsObject();

    [Fact]
    public void ActionsShowTheirOwnFields_ButNoSecretInputOrDelegate()
    {
        var remedy = new RemedyProperties("vpn", Guid.Empty, "Remedy");
        var views = new[]
        {
            View(new EnterPasswordCredentialsAction("a1", "Enter it", remedy, "g1") { Password = "hidden-1" }),
            View(new OtpAction("a2", null, null, null) { Otp = "hidden-2", Fido2Pin = "hidden-3", Push = true }),
            View(new TokenRenewalAction(TokenRenewalAction.RenewalKind.Certificate, "alice") { Pin = "hidden-4" }),
            View(new EnterPasswordCertificatePinAction("a3", "PIN", remedy, null, _ => null!) { Pin = "hidden-5" })
        };

        // The title is "Remedy", the remedy's name, not the action's own text "Enter it".
        Assert.Equal("Remedy", (string)views[0]["title"]!);
        Assert.Equal("g1", (string)views[0]["groupId"]!);
        Assert.Equal("vpn", (string)views[0]["remedyProperties"]!["claimSuffix"]!);
        // Push is shown, while the OTP and FIDO2 PIN set on the same action are not.
        Assert.True((bool)views[1]["push"]!);
        Assert.Equal("alice", (string)views[2]["username"]!);
        // No view may contain any of the "hidden" values set above.
        Assert.All(views, view => Assert.DoesNotContain("hidden", view.ToJsonString()));
        // The delegate passed to the certificate PIN action is not serialized.
        Assert.False(views[3].ContainsKey("createSignedDataFunction"));
    }

    [Fact]
    public void CertificateStep_ListsCertificatesByThumbprintAndName()
    {
        using var key = RSA.Create(2048);
        // A self-signed certificate whose subject CN is alice, valid for one day, so the view has
        // a real thumbprint and name to show.
        using var certificate = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var secure = new SecureCertificate(certificate) { Pin = "hidden" };

        var view = View(new CertificateLoginAction { Certificates = new() { secure }, SelectedCertificate = secure, ShowPinUi = true });

        // Certificates are identified by thumbprint, and the name comes out as "alice", taken from
        // the CN.
        Assert.Equal(certificate.Thumbprint, (string)view["certificates"]![0]!["id"]!);
        Assert.Equal("alice", (string)view["selectedCertificate"]!["name"]!);
        Assert.True((bool)view["showPinUi"]!);
        Assert.DoesNotContain("hidden", view.ToJsonString());
    }
}
