/*
 * Drives LoginLogic sign-in flows end to end against a StandInController started for each test
 * through LoginTestBed. Each test creates the logic from the bed's factory and ticks it until a
 * given ActionCenter action is pending. It then fills in and submits that action the way the UI
 * would, and ticks again until sign-in. A TickAsync result of true means the logic reported
 * sign-in, and false means the awaited condition came first. The tests cover a password form,
 * remembered credentials, SAML and OIDC browser callbacks, a user-store certificate, and
 * one-time-password and FIDO2 onboarding.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Cryptography;
using Shared.Stubs.Controller;
using Xunit;

namespace Shared.Tests.Login;

/// <summary>
/// Sign-in through LoginLogic against the stand-in controller, answering the ActionCenter as the UI does.
/// </summary>
public class LoginLogicTests
{
    /// <summary>
    /// Ticks until the credentials form is pending and no longer authenticating, then returns it;
    /// the TickAsync result is dropped, so if sign-in came first the form returned is null.
    /// </summary>
    private static async Task<CredentialsLoginAction> WaitForFormAsync(LoginTestBed bed, LoginLogic logic)
    {
        await bed.TickAsync(logic, () => bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        return bed.Pending<CredentialsLoginAction>();
    }

    [Fact]
    public async Task Credentials_SignInWithTheFormAnswered()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        var logic = bed.Factory.Create(bed.LoginData, () => false, false);
        var form = await WaitForFormAsync(bed, logic);

        form.Username = "alice";
        form.Password = new SecureBytes("alice-password");
        form.SubmitWithProcessing();

        // With a condition that never holds, TickAsync returns only on sign-in or throws
        // TimeoutException after 30 s, so true here means the logic signed in.
        Assert.True(await bed.TickAsync(logic, () => false));
        Assert.NotNull(bed.Tokens.AuthorizationData);
        // Once signed in, the answered form is no longer among the pending consumer actions.
        Assert.Empty(bed.ActionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public async Task Credentials_WrongPasswordIsShownOnTheAction()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        var logic = bed.Factory.Create(bed.LoginData, () => false, false);
        var form = await WaitForFormAsync(bed, logic);

        form.Username = "alice";
        form.Password = new SecureBytes("wrong");
        form.SubmitWithProcessing();

        // False shows that the form displayed an error before any sign-in happened.
        Assert.False(await bed.TickAsync(logic, () => bed.Pending<CredentialsLoginAction>()?.ErrorMessage.HasError() == true));
        Assert.Null(bed.Tokens.AuthorizationData);
    }

    [Fact]
    public async Task RememberedCredentials_SignInAutomatically()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        var first = bed.Factory.Create(bed.LoginData, () => false, false);
        var form = await WaitForFormAsync(bed, first);
        form.Username = "alice";
        form.Password = new SecureBytes("alice-password");
        // The second logic below is built on the same bed, so it shares this storage and these
        // settings with the remembered sign-in.
        form.RememberMe = true;
        form.SubmitWithProcessing();
        Assert.True(await bed.TickAsync(first, () => false));

        var automatic = bed.Factory.Create(bed.LoginData, () => true, false);
        // True means the second logic, created with a delegate that returns true, signed in before
        // a credentials form sat idle waiting for input.
        Assert.True(await bed.TickAsync(automatic, () => bed.Pending<CredentialsLoginAction>() is { Authenticating: false }));
    }

    [Theory]
    [InlineData("saml")]
    [InlineData("oidc")]
    public async Task External_SignInThroughTheBrowserCallback(string provider)
    {
        await using var bed = await LoginTestBed.StartAsync(provider);
        string link = null;
        // Subscribed before any ticking, so the sign-in URL the logic sends is captured.
        bed.ActionCenter.OnSendSamlLink += (url, _) => link = url;
        var logic = bed.Factory.Create(bed.LoginData, () => false, false);
        await bed.TickAsync(logic, () => bed.Pending<ExternalLoginAction>() != null);

        // Submitting the external action makes the logic send the identity provider's URL, which
        // the next ticks wait for.
        bed.Pending<ExternalLoginAction>().SubmitWithProcessing();
        await bed.TickAsync(logic, () => link != null);

        // The browser: the identity provider's page, then its redirect to the loopback callback.
        using var https = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        // The client follows no redirects, so the identity provider's answer keeps its Location
        // header; it also accepts any server certificate. The credentials are appended with '&' to
        // the URL's existing query.
        using var page = await https.GetAsync(link + "&username=alice&password=alice-password");
        // A second, plain client plays the browser that follows that redirect to the loopback
        // callback, which must answer with success.
        using var browser = new HttpClient();
        (await browser.GetAsync(page.Headers.Location)).EnsureSuccessStatusCode();

        Assert.True(await bed.TickAsync(logic, () => false));
        Assert.NotNull(bed.Tokens.AuthorizationData);
    }

    [Fact]
    public async Task Certificate_SignInWithACertificateFromTheUserStore()
    {
        await using var bed = await LoginTestBed.StartAsync("certificate");
        using var key = RSA.Create(2048);
        // The client certificate is signed by the CA kept in the controller's data folder, for
        // CN=alice and valid for one day.
        var ca = Ca.LoadOrCreate(bed.Controller.DataFolder, "ca", "CN=Stand-in Controller CA");
        var pem = ca.SignClientCertificate(key.ExportSubjectPublicKeyInfoPem(), "CN=alice", TimeSpan.FromDays(1));
        using var withKey = X509Certificate2.CreateFromPem(pem).CopyWithPrivateKey(key);
        // Round-tripping through PKCS#12 with PersistKeySet gives a certificate whose private key
        // is kept along with it when added to the user store.
        using var certificate = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The certificate goes into the current user's personal store, outside the temp folder, so
        // the finally block must take it out again whatever the test's outcome.
        store.Add(certificate);
        try
        {
            var logic = bed.Factory.Create(bed.LoginData, () => false, false);
            await bed.TickAsync(logic, () => bed.Pending<CertificateLoginAction>() != null);

            var form = bed.Pending<CertificateLoginAction>();
            // The action is told by thumbprint which certificate to use, matching the one just
            // added.
            form.SetCertificateThumbprint(certificate.Thumbprint);
            form.SubmitWithProcessing();

            Assert.True(await bed.TickAsync(logic, () => false));
        }
        finally
        {
            store.Remove(certificate);
        }
    }

    [Fact]
    public async Task OnBoardingOtp_SignInWithTheCode_AndCancelGoesBackToTheForm()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        var logic = bed.Factory.Create(bed.LoginData, () => false, false);
        var form = await WaitForFormAsync(bed, logic);
        form.Username = "bob";
        form.Password = new SecureBytes("bob-password");
        form.SubmitWithProcessing();

        // Bob's first sign-in asks for one-time-password onboarding; cancelling it must bring back
        // the credentials form.
        await bed.TickAsync(logic, () => bed.Pending<OnBoardingOtpAction>() != null);
        bed.Pending<OnBoardingOtpAction>().Cancel();
        form = await WaitForFormAsync(bed, logic);

        // Only the password is set again; the test relies on the re-shown form still carrying bob
        // as the username.
        form.Password = new SecureBytes("bob-password");
        form.SubmitWithProcessing();
        await bed.TickAsync(logic, () => bed.Pending<OnBoardingOtpAction>() != null);
        var otp = bed.Pending<OnBoardingOtpAction>();
        Assert.False(string.IsNullOrEmpty(otp.Secret));
        // The code is computed from the secret the action shows, for the current 30-second time
        // step.
        otp.Otp = LoginTestBed.Totp(otp.Secret);
        otp.SubmitWithProcessing();

        Assert.True(await bed.TickAsync(logic, () => false));
    }

    [Fact]
    public async Task OnBoardingFido2_RegistersTheSecurityKeyAndSignsIn()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        var logic = bed.Factory.Create(bed.LoginData, () => false, false);
        var form = await WaitForFormAsync(bed, logic);
        form.Username = "erin";
        form.Password = new SecureBytes("erin-password");
        form.SubmitWithProcessing();

        // For erin the onboarding action comes with FIDO2 set; submitting it with no code filled
        // in is enough for sign-in to finish.
        await bed.TickAsync(logic, () => bed.Pending<OnBoardingOtpAction>() is { FIDO2: true });
        bed.Pending<OnBoardingOtpAction>().SubmitWithProcessing();

        Assert.True(await bed.TickAsync(logic, () => false));
    }
}
