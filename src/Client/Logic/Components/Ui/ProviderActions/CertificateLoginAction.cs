/*
 * Holds the certificate login state the UI edits: the available certificates, the chosen one, the
 * pin, and flags that ask the UI to show, cancel or clean the pin input. A service response
 * submits without changing anything.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        // Selections are compared by Id. Picking a different certificate, or an unmatched
        // thumbprint that clears a selection, sets CleanPin. Reselecting the same one does not,
        // and nothing here resets it.
        var previousCertificateId = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

        if (previousCertificateId != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    public List<SecureCertificate>? Certificates { get; set; }

    public SecureCertificate? SelectedCertificate { get; set; }

    public bool UsePinCaching { get; set; }

    public System.Security.SecureString? Pin { get; set; }

    public bool ShowPinUi { get; set; }

    public bool CancelPinUi { get; set; }

    public bool CleanPin { get; set; }

    public bool Refresh { get; set; }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        Submit();
    }
}
