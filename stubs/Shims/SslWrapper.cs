using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Vpn;

namespace Shared.Ssl;

/// <summary>
/// Stand-in for the native TLS shim library. Tunnels are TLS through SslStream with the site's
/// PKCS#12 client certificate and CA (no DTLS, QUIC or SPA), each known by a handle; pack/unpack
/// is zlib; the Windows multi-user filter is absent (NO_DLL).
/// </summary>
public static class SslWrapper
{
    public enum ShimMumResult
    {
        OK,
        NO_DLL
    }

    public enum ShimLogLevel
    {
        Level2 = 2
    }

    public delegate void LogCallback(string text);

    private const byte TypeCtrl = 250;
    private const int ZlibCompression = 2;
    private const int MaxPacketSize = 4 + 65535;

    /// <summary>
    /// Any code other than the certificate ones makes the caller retry.
    /// </summary>
    private const VpnErrorCode ConnectFailed = (VpnErrorCode)100;

    private static readonly ConcurrentDictionary<uint, SslStream> Tunnels = new();
    private static readonly ConcurrentDictionary<uint, byte[]> FirstPackets = new();
    private static int _lastTunnel;
    private static LogCallback _logCallback;

    public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;

    public static ShimMumResult shim_mum_add_mapping(string ip) => ShimMumResult.NO_DLL;

    public static ShimMumResult shim_mum_remove_mapping() => ShimMumResult.NO_DLL;

    public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level) => _logCallback = callback;

    public static string shim_get_ssl_version() => $"SslStream shim stand-in ({RuntimeInformation.FrameworkDescription})";

    public static void shim_log_device(string message) => _logCallback?.Invoke(message);

    /// <summary>
    /// Opens a TLS tunnel to ip (or host when ip is "") and port, checking the server against the
    /// CA and host name. Returns its handle, or 0 with the error code. SPA, flag and unused are
    /// ignored.
    /// </summary>
    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool flag, bool dtls, bool quic,
        string p12, string ca, string spaMode, string spaName, string spaKey, string unused, string clientVersion, out VpnDriverError error)
    {
        error = default;
        if (dtls || quic)
        {
            shim_log_device($"{name}: only TLS tunnels are supported");
            error.VpnErrorCode = ConnectFailed;
            return 0;
        }

        X509Certificate2 clientCertificate;
        try
        {
            clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12 ?? ""), null);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            error.VpnErrorCode = VpnErrorCode.BadClientCertificate;
            return 0;
        }

        var trusted = new X509Certificate2Collection();
        try
        {
            trusted.ImportFromPem(ca ?? "");
        }
        catch (CryptographicException)
        {
        }

        if (trusted.Count == 0)
        {
            error.VpnErrorCode = VpnErrorCode.BadCACertificate;
            return 0;
        }

        var serverError = VpnErrorCode.None;
        var handshakeDone = false;
        var tcp = new TcpClient();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            tcp.ConnectAsync(ip != "" ? ip : host, port, cancel.Token).AsTask().GetAwaiter().GetResult();
            var ssl = new SslStream(tcp.GetStream());
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = host != "" ? host : ip,
                LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate,
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    (serverError = CheckServerCertificate(certificate, errors, trusted)) == VpnErrorCode.None
            };
            ssl.AuthenticateAsClientAsync(options, cancel.Token).GetAwaiter().GetResult();
            handshakeDone = true;

            // The gateway checks the client certificate after the handshake and drops the tunnel
            // when it refuses it, so the tunnel is open only once its first packet is in.
            var first = new byte[MaxPacketSize];
            var length = ReadPacket(ssl, first, first.Length, cancel.Token);
            var tunnel = (uint)Interlocked.Increment(ref _lastTunnel);
            FirstPackets[tunnel] = first[..length];
            Tunnels[tunnel] = ssl;
            shim_log_device($"{name}: tunnel {tunnel} open to {ip}:{port} ({ssl.SslProtocol})");
            return tunnel;
        }
        catch (Exception e) when (e is AuthenticationException || (handshakeDone && e is IOException))
        {
            error.VpnErrorCode = serverError != VpnErrorCode.None ? serverError : VpnErrorCode.BadClientCertificate;
            shim_log_device($"{name}: TLS with {ip}:{port} failed ({error.VpnErrorCode}): {e.InnerException?.Message ?? e.Message}");
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException or InvalidDataException)
        {
            error.VpnErrorCode = ConnectFailed;
            shim_log_device($"{name}: connecting to {ip}:{port} failed: {e.Message}");
        }

        tcp.Dispose();
        return 0;
    }

    public static void shim_disconnect(uint tunnel)
    {
        FirstPackets.TryRemove(tunnel, out _);
        if (Tunnels.TryRemove(tunnel, out var ssl))
        {
            ssl.Dispose();
        }
    }

    /// <summary>
    /// Writes one whole packet; returns length, or -1 on failure. Flags are not used.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags)
    {
        if (!Tunnels.TryGetValue(tunnel, out var ssl))
        {
            return -1;
        }

        try
        {
            lock (ssl)
            {
                ssl.Write(buffer, 0, length);
                ssl.Flush();
            }

            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Blocks until one whole control packet ([250, subtype, length BE16, payload]) is read into
    /// buffer; returns its length, 0 once the tunnel is closed, or -1 for a packet it cannot take.
    /// </summary>
    public static int shim_read(uint tunnel, byte[] buffer, int size)
    {
        if (FirstPackets.TryRemove(tunnel, out var first))
        {
            first.CopyTo(buffer, 0);
            return first.Length;
        }

        if (!Tunnels.TryGetValue(tunnel, out var ssl))
        {
            return 0;
        }

        try
        {
            return ReadPacket(ssl, buffer, size, CancellationToken.None);
        }
        catch (InvalidDataException)
        {
            return -1;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Zlib-compresses source into destination at offset; returns the packed length, or -1 when it
    /// does not fit in size bytes.
    /// </summary>
    public static int shim_pack(int method, byte[] source, int sourceLength, byte[] destination, int offset, int size)
    {
        if (method != ZlibCompression)
        {
            return -1;
        }

        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
        {
            zlib.Write(source, 0, sourceLength);
        }

        var packed = output.ToArray();
        if (packed.Length > size)
        {
            return -1;
        }

        packed.CopyTo(destination, offset);
        return packed.Length;
    }

    /// <summary>
    /// Zlib-decompresses into destination; returns the length, or -1 on bad data or when the
    /// output would exceed size bytes.
    /// </summary>
    public static int shim_unpack(int method, byte[] source, int offset, int length, byte[] destination, int size)
    {
        if (method != ZlibCompression)
        {
            return -1;
        }

        try
        {
            using var zlib = new ZLibStream(new MemoryStream(source, offset, length), CompressionMode.Decompress);
            var total = 0;
            int read;
            while (total < size && (read = zlib.Read(destination, total, size - total)) > 0)
            {
                total += read;
            }

            return total == size && zlib.ReadByte() != -1 ? -1 : total;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    private static int ReadPacket(SslStream ssl, byte[] buffer, int size, CancellationToken cancel)
    {
        ssl.ReadExactlyAsync(buffer, 0, 4, cancel).AsTask().GetAwaiter().GetResult();
        var length = 4 + buffer[2] * 256 + buffer[3];
        if (buffer[0] != TypeCtrl || length > size)
        {
            throw new InvalidDataException($"Cannot take a packet of type {buffer[0]} and length {length}.");
        }

        ssl.ReadExactlyAsync(buffer, 4, length - 4, cancel).AsTask().GetAwaiter().GetResult();
        return length;
    }

    private static VpnErrorCode CheckServerCertificate(X509Certificate certificate, SslPolicyErrors errors, X509Certificate2Collection trusted)
    {
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            return VpnErrorCode.ServerNameError;
        }

        if (certificate is not X509Certificate2 serverCertificate)
        {
            return VpnErrorCode.BadServerCertificate;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(trusted);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(serverCertificate) ? VpnErrorCode.None : VpnErrorCode.BadServerCertificate;
    }
}
