/*
 * Holds certificates, cookies, refresh tokens and credentials in one in-memory
 * SecureStorageContract, loaded from the JSON file at construction and rewritten in full after
 * every change. Each read and write goes through one lock, and Get and Set reach the right
 * dictionary through a selector delegate. Save writes to a temporary file, moves it over the real
 * one, then raises OnSave with the JSON it wrote. SaveFromBlob takes such JSON, replaces the whole
 * state, saves it and then raises OnReload.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// Secure storage kept as one JSON file in the data folder, written on every change.
/// </summary>
public class SecureStorage : ISecureStorage
{
    private const string FileName = "secure-storage.json";

    /// <summary>
    /// Held across both the change and its Save, so the file written always matches the state in
    /// memory after each operation.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _path;
    /// <summary>
    /// Replaced as a whole by Wipe and SaveFromBlob, and only while the lock is held.
    /// </summary>
    private SecureStorageContract _data;

    public event Action OnReload;

    /// <summary>
    /// Raised with the storage's JSON, the blob SaveFromBlob reads, after each change is written.
    /// </summary>
    public event Action<string> OnSave;

    public SecureStorage(string dataFolder)
    {
        _path = Path.Combine(dataFolder, FileName);
        // When the file is missing the storage starts empty, and nothing is written until the
        // first change.
        _data = File.Exists(_path) ? Serializer.ToObject<SecureStorageContract>(File.ReadAllText(_path)) : new SecureStorageContract();
    }

    public void Wipe()
    {
        Log.Info("Wiping secure storage.");
        lock (_lock)
        {
            _data = new SecureStorageContract();
            // The empty contract is written rather than the file deleted, so the next start loads
            // empty dictionaries.
            Save();
        }
    }

    /// <summary>
    /// The blob is the storage's JSON, as kept by a web UI; it replaces everything stored.
    /// </summary>
    public void SaveFromBlob(string blob)
    {
        lock (_lock)
        {
            // The state is replaced before Save, so OnSave carries this blob re-serialized as it
            // now sits on disk.
            _data = Serializer.ToObject<SecureStorageContract>(blob);
            Save();
        }
        // Raised after the lock is released and the new state is written, so listeners that read
        // back get the replaced data.
        OnReload?.Invoke();
    }

    public string FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Get(data => data.CaCertificates, host);

    public void StoreCaCertificate(string host, string certificate) => Set(data => data.CaCertificates, host, certificate);

    public string FetchNextCaCertificate(string host) => Get(data => data.NextCaCertificates, host);

    public void StoreNextCaCertificate(string host, string certificate) => Set(data => data.NextCaCertificates, host, certificate);

    public void MigrateNextCaCertificate(string host, string oldOnBoardingPrefix, string newOnBoardingPrefix)
    {
        lock (_lock)
        {
            // The current CA is overwritten only when a next CA was stored; otherwise it stays as
            // it was.
            if (_data.NextCaCertificates.Remove(host, out var nextCaCertificate))
            {
                _data.CaCertificates[host] = nextCaCertificate;
            }

            // Cookies are renamed only when there is an old prefix that differs from the new one.
            // Example: old "a/", new "b/", key "a/x" becomes "b/x".
            if (!string.IsNullOrEmpty(oldOnBoardingPrefix) && oldOnBoardingPrefix != newOnBoardingPrefix)
            {
                // ToList takes a snapshot of the matching keys, so the dictionary can be changed
                // inside the loop.
                foreach (var key in _data.OnBoardingCookies.Keys.Where(key => key.StartsWith(oldOnBoardingPrefix, StringComparison.Ordinal)).ToList())
                {
                    _data.OnBoardingCookies.Remove(key, out var cookie);
                    // The assignment overwrites any cookie already stored under the new key.
                    _data.OnBoardingCookies[newOnBoardingPrefix + key[oldOnBoardingPrefix.Length..]] = cookie;
                }
            }
            // The file is written even when nothing was moved.
            Save();
        }
    }

    public string FetchClientCertificate(string storageName) => Get(data => data.ClientCertificates, storageName);

    public void StoreClientCertificate(string storageName, string certificate) => Set(data => data.ClientCertificates, storageName, certificate);

    public void RemoveClientCertificate(string storageName) => Set(data => data.ClientCertificates, storageName, null);

    public string FetchOnBoardingCookie(string key) => Get(data => data.OnBoardingCookies, key);

    public void StoreOnBoardingCookie(string key, string cookie) => Set(data => data.OnBoardingCookies, key, cookie);

    public string FetchOidcRefreshToken(string providerName) => Get(data => data.OidcRefreshTokens, providerName);

    public void RemoveOidcRefreshToken(string providerName) => Set(data => data.OidcRefreshTokens, providerName, null);

    public Credentials FetchCredentials(string profileId) => Get(data => data.Credentials, profileId);

    public void StoreCredentials(string profileId, Credentials credentials) => Set(data => data.Credentials, profileId, credentials);

    public void RemoveCredentials(string profileId) => Set(data => data.Credentials, profileId, null);

    private T Get<T>(Func<SecureStorageContract, Dictionary<string, T>> entries, string key) where T : class
    {
        lock (_lock)
        {
            // A null key gives null instead of reaching Dictionary, which throws on null keys.
            return key != null && entries(_data).TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>
    /// A null value removes the entry.
    /// </summary>
    private void Set<T>(Func<SecureStorageContract, Dictionary<string, T>> entries, string key, T value) where T : class
    {
        // A null key is ignored, and nothing is saved.
        if (key == null)
        {
            return;
        }
        lock (_lock)
        {
            if (value == null)
            {
                // Removing a key that is absent changes nothing, but the file is still written.
                entries(_data).Remove(key);
            }
            else
            {
                entries(_data)[key] = value;
            }
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The full JSON goes to a temporary file first and is then moved over the real file, so a
        // failed write leaves the previous file in place rather than a partial one.
        var temporaryPath = _path + ".tmp";
        var json = Serializer.ToJson(_data, Serializer.IndentedJson);
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, _path, true);
        // Raised while the caller still holds the lock, with exactly the text that was just
        // written.
        OnSave?.Invoke(json);
    }
}
