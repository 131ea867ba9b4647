namespace Shared.Ssl.Exceptions;

/// <summary>
/// The server certificate was refused. InvalidCa: its chain does not lead to the trusted CA.
/// </summary>
public class CertificateInvalidException : IOException
{
    public CertificateInvalidException(bool invalidCa)
        : base(invalidCa
            ? "The server certificate is not issued by the trusted CA."
            : "The server certificate is not valid.")
    {
        InvalidCa = invalidCa;
    }

    public bool InvalidCa { get; }
}
