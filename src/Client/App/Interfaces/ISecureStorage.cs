using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Persistent store for certificates, cookies and login secrets. Fetches return null when nothing
/// is stored.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Raised after the whole storage was replaced by SaveFromBlob.
    /// </summary>
    event Action OnReload;

    void Wipe();
    void SaveFromBlob(string blob);

    /// <summary>
    /// throwIfNotStoredInSystem asks for the system store only; a miss still returns null and the
    /// caller decides whether to throw.
    /// </summary>
    string FetchCaCertificate(string host, bool throwIfNotStoredInSystem);
    void StoreCaCertificate(string host, string certificate);
    string FetchNextCaCertificate(string host);
    void StoreNextCaCertificate(string host, string certificate);

    /// <summary>
    /// Makes the host's next CA its CA and moves on-boarding cookies from the old key prefix to the new.
    /// </summary>
    void MigrateNextCaCertificate(string host, string oldOnBoardingPrefix, string newOnBoardingPrefix);

    string FetchClientCertificate(string storageName);
    void StoreClientCertificate(string storageName, string certificate);
    void RemoveClientCertificate(string storageName);

    string FetchOnBoardingCookie(string key);

    /// <summary>
    /// A null cookie removes the key.
    /// </summary>
    void StoreOnBoardingCookie(string key, string cookie);

    string FetchOidcRefreshToken(string providerName);
    void RemoveOidcRefreshToken(string providerName);
    Credentials FetchCredentials(string profileId);
    void StoreCredentials(string profileId, Credentials credentials);
    void RemoveCredentials(string profileId);
}
