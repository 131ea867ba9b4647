/*
 * Tests how CertificateProvider handles the VPN client certificate and the controller CA. It uses
 * a SecureStorage in a temp folder for each test and an in-process FakeController that counts its
 * calls. Each test seeds storage or flags and calls one provider method. It then checks the
 * provider's properties, the fake's counters, and what a new SecureStorage on the same folder
 * reads back, which shows what reached the disk. The claims token set in the constructor supplies
 * the distinguished name the fake signs for.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Ssl.Exceptions;
using Xunit;

namespace Shared.Tests.Provider;

public class CertificateProviderTests : IDisposable
{
    private const string DistinguishedName = "CN=alice,O=Test";
    private const string StorageName = "vpn-alice";

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, storage and
    /// fake.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "certificate-provider-tests-" + Guid.NewGuid());
    private readonly ControllerUrl _controllerUrl = new(new Uri("https://ctl.test:8443/"), null);
    private readonly SecureStorage _storage;
    private readonly TokenProvider _tokenProvider = new();
    private readonly FakeController _controller = new();
    private readonly CertificateProvider _provider;

    public CertificateProviderTests()
    {
        _storage = new SecureStorage(_folder);
        // The provider reads this distinguished name from the token provider, and
        // RemovingTheClientCertificateDeletesItFromStorage depends on it.
        _tokenProvider.ClaimsToken = new ClaimsToken("claims-token", new ClaimsTokenInfo { DistinguishedName = DistinguishedName });
        _provider = new CertificateProvider(_storage, _tokenProvider, new SslProvider());
    }

    public void Dispose()
    {
        _controller.Dispose();
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void StoredVpnCertificateIsUsedWithoutSigning()
    {
        _storage.StoreClientCertificate(StorageName, "stored-p12");

        Assert.True(_provider.RetrieveVpnCertificate(_controller, _storage, StorageName));

        Assert.Equal("stored-p12", _provider.VpnCertificate);
        // A stored entry is used as it is, with no call to sign.
        Assert.Equal(0, _controller.SignCalls);
    }

    [Fact]
    public void MissingVpnCertificateIsSignedPackedAndStored()
    {
        Assert.True(_provider.RetrieveVpnCertificate(_controller, _storage, StorageName));

        // The fake returns only a PEM certificate, yet the value checked here is a base64 PKCS#12
        // with a private key, so the provider joins the signed certificate with its own key.
        Assert.Equal(1, _controller.SignCalls);
        using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(_provider.VpnCertificate), null);
        Assert.True(certificate.HasPrivateKey);
        Assert.Equal(_controller.CaCertificate.Subject, certificate.Issuer);
        // A new SecureStorage on the same folder shows that the value reached the disk.
        Assert.Equal(_provider.VpnCertificate, new SecureStorage(_folder).FetchClientCertificate(StorageName));
    }

    [Fact]
    public void ForcedUpdateReplacesTheStoredCertificate()
    {
        _storage.StoreClientCertificate(StorageName, "stored-p12");
        _provider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

        Assert.True(_provider.RetrieveVpnCertificate(_controller, _storage, StorageName));

        Assert.Equal(1, _controller.SignCalls);
        Assert.NotEqual("stored-p12", _provider.VpnCertificate);
        Assert.Equal(_provider.VpnCertificate, _storage.FetchClientCertificate(StorageName));
        // A successful forced renewal resets the flag, so the next retrieval uses storage again.
        Assert.Equal(CertificationForceUpdate.NoUpdate, _provider.CertificationForceUpdate);
    }

    [Fact]
    public void FailedSigningKeepsTheStoredCertificateAndTheForcedUpdate()
    {
        _storage.StoreClientCertificate(StorageName, "stored-p12");
        _provider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        _controller.RefuseSigning = true;

        // The refusing fake returns null. The provider then reports false, keeps the stored
        // certificate and leaves the flag set, so the next call tries again.
        Assert.False(_provider.RetrieveVpnCertificate(_controller, _storage, StorageName));

        Assert.Equal("stored-p12", _provider.VpnCertificate);
        Assert.Equal("stored-p12", _storage.FetchClientCertificate(StorageName));
        Assert.Equal(CertificationForceUpdate.VpnCert, _provider.CertificationForceUpdate);
    }

    [Fact]
    public void RemovingTheClientCertificateDeletesItFromStorage()
    {
        // The storage name is derived from the controller URL and the distinguished name.
        // RemoveClientCertificate gets only the URL, so it must build the same name from the
        // claims token.
        var storageName = ControllerCertificate.CreateCertificateStorageName(_controllerUrl, DistinguishedName);
        _storage.StoreClientCertificate(storageName, "stored-p12");

        _provider.RemoveClientCertificate(_controllerUrl);

        Assert.Null(new SecureStorage(_folder).FetchClientCertificate(storageName));
    }

    [Fact]
    public void StoredCaIsUsedWithoutFetching()
    {
        // CA entries are keyed by host alone, ctl.test, without scheme or port.
        _storage.StoreCaCertificate("ctl.test", "stored-ca");

        // Null is returned when the CA came from storage; only a fetch returns the PEM.
        Assert.Null(_provider.RetrieveCaCertificate(_controllerUrl, _controller, _storage, false));

        Assert.Equal("stored-ca", _provider.CaCertificate);
        Assert.Equal(0, _controller.CaCalls);
    }

    [Fact]
    public void MissingCaIsFetchedAndReturned()
    {
        var fetched = _provider.RetrieveCaCertificate(_controllerUrl, _controller, _storage, false);

        Assert.Equal(_controller.CaPem, fetched);
        Assert.Equal(_controller.CaPem, _provider.CaCertificate);
        Assert.Equal(1, _controller.CaCalls);
    }

    [Fact]
    public void MissingCaInSystemStorageModeThrowsWithoutFetching()
    {
        // With the last argument true, a missing CA is an error and no fetch is tried.
        Assert.Throws<CertificateInvalidException>(() => _provider.RetrieveCaCertificate(_controllerUrl, _controller, _storage, true));

        Assert.Equal(0, _controller.CaCalls);
    }

    [Fact]
    public void NextCaIsStoredForTheHost()
    {
        // The next CA comes from GetNextCaCertificate, which the fake does not count, and is
        // stored under the host.
        _provider.RetrieveNextCaCertificate(_controllerUrl, _controller);

        Assert.Equal(_controller.CaPem, new SecureStorage(_folder).FetchNextCaCertificate("ctl.test"));
    }

    /// <summary>
    /// Plays the controller: serves its CA and signs public keys with it.
    /// </summary>
    private sealed class FakeController : IVpnCertificateFetcher, ICaCertificateFetcher, IDisposable
    {
        private readonly RSA _caKey = RSA.Create(2048);

        public FakeController()
        {
            var request = new CertificateRequest("CN=Test CA", _caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path-length limit, and the extension is
            // critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Valid from a day ago to a day ahead, which covers any signing done during a test.
            CaCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            CaPem = CaCertificate.ExportCertificatePem();
        }

        public X509Certificate2 CaCertificate { get; }
        public string CaPem { get; }
        public bool RefuseSigning { get; set; }
        public int SignCalls { get; private set; }
        public int CaCalls { get; private set; }

        public string SignVpnCertificate(string rsaPublicKey)
        {
            // Counted before the refusal check, so refused attempts count too.
            SignCalls++;
            if (RefuseSigning)
            {
                return null;
            }
            using var key = RSA.Create();
            key.ImportFromPem(rsaPublicKey);
            // The subject is always DistinguishedName, whatever key is sent.
            var request = new CertificateRequest(DistinguishedName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The window from five minutes back to an hour ahead lies inside the CA's validity,
            // which CertificateRequest.Create requires of an issuer; the four bytes are the serial
            // number.
            using var certificate = request.Create(CaCertificate, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1), new byte[] { 1, 2, 3, 4 });
            // Only the certificate is returned, without a private key.
            return certificate.ExportCertificatePem();
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            CaCalls++;
            return CaPem;
        }

        public string GetNextCaCertificate() => CaPem;

        public void Dispose()
        {
            CaCertificate.Dispose();
            _caKey.Dispose();
        }
    }
}
