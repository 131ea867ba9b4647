/*
 * Tests SecureStorage's persistence by writing through one instance and reading through a new one
 * on the same folder, which can only see what reached the disk. The tests cover CA, next-CA,
 * client-certificate, onboarding-cookie and credential entries, as well as removals. They also
 * cover migrating a next CA together with renaming cookie keys, replacing the whole store from a
 * file's contents, and wiping.
 */
using Shared.Client.App;
using Shared.Client.Logic.IdentityProviders;
using Xunit;

namespace Shared.Tests.Provider;

public class SecureStorageTests : IDisposable
{
    /// <summary>
    /// Unique for each test instance; deleted in Dispose if a test created it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "secure-storage-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void EntriesSurviveAReloadFromDisk()
    {
        var storage = new SecureStorage(_folder);
        storage.StoreCaCertificate("ctl.test", "ca");
        storage.StoreNextCaCertificate("ctl.test", "next-ca");
        storage.StoreClientCertificate("vpn-cert", "p12");
        storage.StoreOnBoardingCookie("prefix-user", "cookie");
        storage.StoreCredentials("profile", new Credentials { Username = "alice", Password = "secret" });

        var reloaded = new SecureStorage(_folder);

        Assert.Equal("ca", reloaded.FetchCaCertificate("ctl.test", false));
        Assert.Equal("next-ca", reloaded.FetchNextCaCertificate("ctl.test"));
        Assert.Equal("p12", reloaded.FetchClientCertificate("vpn-cert"));
        Assert.Equal("cookie", reloaded.FetchOnBoardingCookie("prefix-user"));
        Assert.Equal("alice", reloaded.FetchCredentials("profile").Username);
        Assert.Equal("secret", reloaded.FetchCredentials("profile").Password);
        // An unknown host gives null when asked with true as the second argument.
        Assert.Null(reloaded.FetchCaCertificate("other.test", true));
    }

    [Fact]
    public void RemovalsAndNullCookiesSurviveAReload()
    {
        var storage = new SecureStorage(_folder);
        storage.StoreClientCertificate("vpn-cert", "p12");
        storage.StoreOnBoardingCookie("key", "cookie");
        storage.RemoveClientCertificate("vpn-cert");
        // Storing null for a cookie leaves it absent after a reload, just as a removal does.
        storage.StoreOnBoardingCookie("key", null);

        var reloaded = new SecureStorage(_folder);

        Assert.Null(reloaded.FetchClientCertificate("vpn-cert"));
        Assert.Null(reloaded.FetchOnBoardingCookie("key"));
    }

    [Fact]
    public void MigrationMakesTheNextCaCurrentAndMovesCookies()
    {
        var storage = new SecureStorage(_folder);
        storage.StoreCaCertificate("ctl.test", "old-ca");
        storage.StoreNextCaCertificate("ctl.test", "next-ca");
        storage.StoreOnBoardingCookie("old-user", "cookie");

        // The next CA becomes current and is cleared. Cookie keys beginning with old- are renamed
        // to begin with new-, so old-user becomes new-user.
        storage.MigrateNextCaCertificate("ctl.test", "old-", "new-");
        var reloaded = new SecureStorage(_folder);

        Assert.Equal("next-ca", reloaded.FetchCaCertificate("ctl.test", false));
        Assert.Null(reloaded.FetchNextCaCertificate("ctl.test"));
        Assert.Null(reloaded.FetchOnBoardingCookie("old-user"));
        Assert.Equal("cookie", reloaded.FetchOnBoardingCookie("new-user"));
    }

    [Fact]
    public void BlobReplacesTheStorageAndRaisesReload()
    {
        var source = new SecureStorage(Path.Combine(_folder, "source"));
        source.StoreClientCertificate("vpn-cert", "p12");
        // The blob is the raw contents of the source storage's secure-storage.json.
        var blob = File.ReadAllText(Path.Combine(_folder, "source", "secure-storage.json"));
        var storage = new SecureStorage(_folder);
        storage.StoreCaCertificate("ctl.test", "ca");
        var reloads = 0;
        storage.OnReload += () => reloads++;

        // The blob replaces rather than merges: the ca stored earlier is gone even from this
        // instance, and OnReload fires once.
        storage.SaveFromBlob(blob);

        Assert.Equal(1, reloads);
        Assert.Equal("p12", new SecureStorage(_folder).FetchClientCertificate("vpn-cert"));
        Assert.Null(storage.FetchCaCertificate("ctl.test", false));
    }

    [Fact]
    public void WipeEmptiesTheFile()
    {
        var storage = new SecureStorage(_folder);
        storage.StoreCaCertificate("ctl.test", "ca");

        storage.Wipe();

        Assert.Null(new SecureStorage(_folder).FetchCaCertificate("ctl.test", false));
    }
}
