/*
 * The contract of a session's certificate store: the controller's CA certificate and the VPN
 * certificate, events raised when either changes, and which one the next controller pass must
 * renew. The Retrieve methods are given the fetcher and storage to use.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    string CaCertificate { get; set; }
    /// <summary>
    /// Setting VpnCert or NextCaCert makes the next controller pass renew that certificate.
    /// </summary>
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    string VpnCertificate { get; }

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
    void CleanLoginTokens();
    SpaConfig GetSpa(EntitlementToken entitlementToken);
    void RemoveClientCertificate(ControllerUrl controllerUrl);
}
