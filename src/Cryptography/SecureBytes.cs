using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// A secret (a password) kept as bytes and handed on as a copy, so one holder can drop its copy without
/// touching the others'.
/// </summary>
public sealed class SecureBytes
{
    private readonly byte[] _bytes;

    public SecureBytes(string value)
    {
        _bytes = Encoding.UTF8.GetBytes(value);
    }

    private SecureBytes(byte[] bytes)
    {
        _bytes = bytes;
    }

    public SecureBytes Clone() => new((byte[])_bytes.Clone());

    public string ToUnsecureString() => Encoding.UTF8.GetString(_bytes);
}
