// Stands in for the native FIDO2 shim (libfido2 behind P/Invoke): a software authenticator in managed code.
// Its credentials (one EC P-256 key per relying party) live in the folder named by FIDO2_SHIM_DIR, else in
// "fido2-shim" under the temp folder. When FIDO2_SHIM_PIN is set, the authenticator has that PIN and asks for it.
// Answers are JSON: {"credentialId", "publicKey" (registration only: SubjectPublicKeyInfo), "signature"}, all
// base64; the signature is ECDSA P-256 / SHA-256 (r||s) over the UTF-8 bytes of "<rpId>|<challenge>".
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public const int FIDO_OK = 0;
    public const int FIDO_ERR_NO_CREDENTIALS = 0x2E;
    public const int FIDO_ERR_PIN_INVALID = 0x31;
    public const int FIDO_ERR_PIN_REQUIRED = 0x36;

    public delegate void LogCallback(string message);

    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2
    }

    private static readonly object Lock = new();
    private static LogCallback? _logCallback;

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
    {
        _logCallback = level == Fido2ShimLogLevel.Level0 ? null : callback;
    }

    /// <summary>
    /// Creates a new credential for the relying party (replacing an older one) and signs the challenge with it.
    /// </summary>
    public static int shim_fido2_make_credential(string rpId, string challenge, string? pin, out string attestation)
    {
        attestation = "";
        var result = CheckPin(pin);
        if (result != FIDO_OK)
        {
            return result;
        }

        lock (Lock)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var credentialId = RandomNumberGenerator.GetBytes(16);
            File.WriteAllText(KeyPath(rpId), JsonSerializer.Serialize(new StoredCredential(
                Convert.ToBase64String(credentialId), Convert.ToBase64String(key.ExportPkcs8PrivateKey()))));
            attestation = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["credentialId"] = Convert.ToBase64String(credentialId),
                ["publicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                ["signature"] = Sign(key, rpId, challenge)
            });
        }

        WriteLog($"Credential made for '{rpId}'.");
        return FIDO_OK;
    }

    /// <summary>
    /// Signs the challenge with the relying party's credential.
    /// </summary>
    public static int shim_fido2_get_assertion(string rpId, string challenge, string? pin, out string assertion)
    {
        assertion = "";
        var result = CheckPin(pin);
        if (result != FIDO_OK)
        {
            return result;
        }

        lock (Lock)
        {
            var path = KeyPath(rpId);
            if (!File.Exists(path))
            {
                WriteLog($"No credential for '{rpId}'.");
                return FIDO_ERR_NO_CREDENTIALS;
            }

            var stored = JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(path))!;
            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKey), out _);
            assertion = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["credentialId"] = stored.CredentialId,
                ["signature"] = Sign(key, rpId, challenge)
            });
        }

        WriteLog($"Assertion made for '{rpId}'.");
        return FIDO_OK;
    }

    private static int CheckPin(string? pin)
    {
        var devicePin = Environment.GetEnvironmentVariable("FIDO2_SHIM_PIN");
        if (string.IsNullOrEmpty(devicePin))
        {
            return FIDO_OK;
        }

        if (string.IsNullOrEmpty(pin))
        {
            return FIDO_ERR_PIN_REQUIRED;
        }

        return pin == devicePin ? FIDO_OK : FIDO_ERR_PIN_INVALID;
    }

    private static string Sign(ECDsa key, string rpId, string challenge) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(rpId + "|" + challenge), HashAlgorithmName.SHA256));

    private static string KeyPath(string rpId)
    {
        var folder = Environment.GetEnvironmentVariable("FIDO2_SHIM_DIR") ?? Path.Combine(Path.GetTempPath(), "fido2-shim");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rpId))) + ".json");
    }

    private static void WriteLog(string message) => _logCallback?.Invoke(message);

    private record StoredCredential(string CredentialId, string PrivateKey);
}
