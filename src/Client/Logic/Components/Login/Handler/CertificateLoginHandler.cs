/*
 * Signs in with a certificate chosen from the current user's personal store, listing only valid
 * certificates that have a private key. A refresh reloads the list and a PIN cancel hides the
 * prompt. Otherwise the chosen certificate is test-signed, and a key that refuses gets the PIN
 * prompt instead of a sign-in. A certificate that signs goes on the session's provider, and the
 * base LoginAsync ends in LoggingIn or OnBoardingOtp. Errors return to the form.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Sign-in with a certificate (with private key) from the user's certificate store. A key that refuses to sign
/// without its PIN brings up the PIN prompt; the PIN stays cached on the certificate only with PIN caching on.
/// </summary>
public class CertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
    private readonly CertificateProvider _certificateProvider;

    public CertificateLoginHandler(LoginHandlerContext context) : base(context)
    {
        // The cast ties this handler to LoginData.IdentityProvider, so what is set on
        // _certificateProvider is what LoginAsync sends. Any other provider type makes the cast
        // throw.
        _certificateProvider = (CertificateProvider)context.LoginData.IdentityProvider;
    }

    /// <summary>
    /// Auto login needs both the remembered choice and a certificate still held from an earlier
    /// sign-in.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) =>
        allowAutoLogin && _certificateProvider.RememberMe && _certificateProvider.SecureCertificate != null;

    protected override void DefaultActionData(CertificateLoginAction action)
    {
        action.UsePinCaching = AppSettings.PinCaching;
        action.RememberMe = _certificateProvider.RememberMe;
        LoadCertificates(action);
    }

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
    }

    protected override void HandleCancel(CertificateLoginAction action)
    {
        action.ShowPinUi = false;
        RequestNewInput(action);
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        action.CleanPin = false;
        // A refresh only reloads the list and shows the form again. The flag is cleared so that
        // the next input counts as a sign-in attempt.
        if (action.Refresh)
        {
            action.Refresh = false;
            LoadCertificates(action);
            RequestNewInput(action);
            return;
        }

        if (action.CancelPinUi)
        {
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            RequestNewInput(action);
            return;
        }

        var certificate = action.SelectedCertificate;
        if (certificate == null)
        {
            ShowError(action, new ErrorMessage(DisplayMessages.CertificateFailed));
            return;
        }

        // The PIN moves onto the certificate as a plain string and leaves the action. A later
        // input without a new PIN keeps the one on the certificate.
        if (action.Pin != null)
        {
            certificate.Pin = new NetworkCredential("", action.Pin).Password;
            action.Pin = null;
        }

        if (!CanSign(certificate))
        {
            // The key wants its PIN: ask for it, or for it again when the one given did not unlock it.
            var hadPin = certificate.Pin != null;
            // Dropping the PIN keeps a wrong one from being tried again. Example: a first attempt
            // with no PIN gives hadPin false and a bare prompt. A wrong PIN then gives hadPin true
            // and the prompt with CertificateFailed.
            certificate.RemoveCertificatePin();
            action.ShowPinUi = true;
            ShowError(action, hadPin ? new ErrorMessage(DisplayMessages.CertificateFailed) : null);
            return;
        }

        action.ShowPinUi = false;
        // These are set before LoginAsync, which reads them through LoginData.IdentityProvider,
        // the same object.
        _certificateProvider.SecureCertificate = certificate;
        _certificateProvider.RememberMe = action.RememberMe;
        try
        {
            await LoginAsync();
            // Without PIN caching the PIN leaves the certificate after use. With caching it stays
            // on this instance, which LoadCertificates keeps for the same thumbprint.
            if (!action.UsePinCaching)
            {
                certificate.RemoveCertificatePin();
            }

            Finish(LoginState.LoggingIn);
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                // If the on-boarding seed cannot be fetched, the user stays on the form with that
                // error.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                Finish(LoginState.OnBoardingOtp);
            }
            catch (ErrorMessageException ex)
            {
                ShowError(action, ex.ErrorMessage);
            }
        }
        catch (IOErrorMessageException e) when (AutoLoginOngoing)
        {
            action.ErrorMessage = e.ErrorMessage;
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
            throw;
        }
        catch (ErrorMessageException e)
        {
            ShowError(action, e.ErrorMessage);
        }
    }

    private void ShowError(CertificateLoginAction action, ErrorMessage? errorMessage)
    {
        action.ErrorMessage = errorMessage;
        RequestNewInput(action);
    }

    /// <summary>
    /// This is a trial signature with the current PIN. Only a CryptographicException counts as
    /// "cannot sign"; any other exception propagates.
    /// </summary>
    private static bool CanSign(SecureCertificate certificate)
    {
        try
        {
            certificate.CreateSignedData(certificate.Pin);
            return true;
        }
        catch (CryptographicException e)
        {
            Log.Info($"Certificate '{certificate.Id}' cannot sign: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The valid certificates with a private key from the user's store; the one the provider holds keeps its
    /// instance (and cached PIN).
    /// </summary>
    private void LoadCertificates(CertificateLoginAction action)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var now = DateTime.Now;
        var held = _certificateProvider.SecureCertificate;
        // Matching the held certificate by thumbprint keeps its instance, so a cached PIN survives
        // a reload.
        action.Certificates = store.Certificates
            .Where(certificate => certificate.HasPrivateKey && certificate.NotBefore <= now && now <= certificate.NotAfter)
            .Select(certificate => held?.Id == certificate.Thumbprint ? held : new SecureCertificate(certificate))
            .ToList();
        // This keeps the user's selection, else the held certificate, by id. It is null when that
        // certificate is no longer listed, for example after it expired.
        action.SelectedCertificate = action.Certificates.Find(certificate => certificate.Id == (action.SelectedCertificate ?? held)?.Id);
    }
}
