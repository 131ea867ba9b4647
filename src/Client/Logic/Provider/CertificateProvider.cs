/*
 * Obtains and caches the CA certificate and the client VPN certificate for a controller
 * connection, and raises an event each time either cached value is assigned. The CA certificate is
 * read from secure storage first. It is fetched from the controller only when storage has none and
 * strict storage mode is off. A stored VPN certificate is reused unless a forced update is
 * pending; otherwise a new RSA key pair is generated, the controller signs its public key, and the
 * combined certificate is cached and stored. The class also derives SPA settings from an
 * entitlement token and removes a stored client certificate by a name built from the controller
 * URL and the user's distinguished name.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private readonly ISslProvider _sslProvider;

    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    /// <summary>
    /// Convenience constructor that supplies a new SslProvider for key generation and certificate
    /// assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) :
        this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    private string _caCertificate;
    /// <summary>
    /// Every assignment raises OnCaCertificateUpdated, even when the value is unchanged or null.
    /// </summary>
    public string CaCertificate
    {
        get => _caCertificate;
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// When this is VpnCert, RetrieveVpnCertificate ignores any stored certificate and issues a new
    /// one; a successful issue resets it to NoUpdate.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    private string _vpnCertificate;
    /// <summary>
    /// The setter is private, so the value changes only through RetrieveVpnCertificate or
    /// CleanLoginTokens, and each change raises OnVpnCertificateUpdated.
    /// </summary>
    public string VpnCertificate
    {
        get => _vpnCertificate;
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Returns null when the certificate came from storage and the fetched certificate when it came
    /// from the controller, so a non-null result tells the caller the certificate is new to this
    /// device. Storage is keyed by the controller host name.
    /// </summary>
    public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        // throwIfNotStoredInSystem==true == MCSD trust mode. Fetch CA cert only from the OS security storage
        var caCertificateFromStorage = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(caCertificateFromStorage))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = caCertificateFromStorage;
            return null;
        }

        // An empty string from storage counts as missing, just like null.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn($"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /// <summary>
    /// A not-found response from the fetcher means there is no next CA certificate; it is logged,
    /// not rethrown, and any other failure propagates.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            var nextCaCertificate = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Clears only the in-memory VPN certificate and raises the update event; the copy in secure
    /// storage stays.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    /// <summary>
    /// Returns an empty SpaConfig when the site has no SPA key; the name falls back to the site Id
    /// when no key name is given.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }
        return spaConfig;
    }

    /// <summary>
    /// Returns true when a usable certificate is in place, either from storage or newly issued, and
    /// false only when the controller does not sign. It reads the distinguished name first, so
    /// ClaimsToken must already be set.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
        var storedVpnCertificate = storage.FetchClientCertificate(storageName);
        if (!string.IsNullOrEmpty(storedVpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = storedVpnCertificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

        var rsaKeyPair = _sslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(rsaKeyPair.PublicKey, out var vpnCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // On failure the in-memory certificate is reset to whatever storage held, which may be
            // null or empty. The force-update flag stays set, so the next call tries again.
            VpnCertificate = storedVpnCertificate;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(vpnCertificate);

        // Clearing the flag lets later calls reuse the certificate stored below.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        Log.Info($"VPN certificate retrieved for {distinguishedName}.");

        // The signed certificate is combined with the generated key pair before it is cached and
        // stored under storageName.
        VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, vpnCertificate);
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);

        return true;
    }

    /// <summary>
    /// A null result from the fetcher is treated as a signing failure.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate != null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name from, so
        // nothing is removed.
        if (_tokenProvider.ClaimsToken == null)
        {
            return;
        }

        var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(storageName);
    }
}
