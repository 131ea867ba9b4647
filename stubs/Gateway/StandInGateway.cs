/*
 * StartAsync reads the config, loads the CA and its key from the controller data folder relative
 * to the config file, builds a fresh server certificate, starts listening and leaves an accept
 * loop running. Each accepted connection gets its own ServeAsync task, which does the TLS
 * handshake, registers the session in _sessions for the broadcast commands, runs it and removes it
 * when it ends. SetNextError stores one code, and TakeNextError swaps it back to NoError
 * atomically, so only the next message carrying a method, on any tunnel, receives it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Gateway;

/// <summary>
/// Stands in for a VPN gateway: a TLS server on 127.0.0.1 whose certificate is signed by the
/// controller stand-in's CA, and which takes only client certificates chaining to that CA. Each
/// tunnel is a GatewaySession. The public methods are the commands tests (and Program) give it.
/// </summary>
public sealed class StandInGateway : IAsyncDisposable
{
    /// <summary>
    /// int.MinValue marks that no error is queued, so any other code, including 0 (NoSession), can
    /// be queued.
    /// </summary>
    private const int NoError = int.MinValue;

    private readonly TcpListener _listener;
    private readonly X509Certificate2 _ca;
    private readonly SslServerAuthenticationOptions _tls;
    private readonly ConcurrentDictionary<GatewaySession, bool> _sessions = new();
    private readonly CancellationTokenSource _stop = new();
    private int _nextError = NoError;

    private StandInGateway(GatewayConfig config, X509Certificate2 ca)
    {
        _ca = ca;
        Verifier = new TokenVerifier(ca.GetRSAPublicKey());
        _tls = new SslServerAuthenticationOptions
        {
            ServerCertificate = CreateServerCertificate(ca, config.HostName),
            ClientCertificateRequired = true,
            RemoteCertificateValidationCallback = ValidateClientCertificate
        };
        _listener = new TcpListener(IPAddress.Loopback, config.Port);
    }

    /// <summary>
    /// Raised for every JSON-RPC request or notification from a client (method, params).
    /// </summary>
    public event Action<string, JsonNode?> RequestReceived;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    internal TokenVerifier Verifier { get; }

    public static Task<StandInGateway> StartAsync(string configFile)
    {
        var config = JsonSerializer.Deserialize<GatewayConfig>(File.ReadAllText(configFile));
        var dataFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFile)), config.ControllerDataFolder);
        var ca = X509Certificate2.CreateFromPemFile(Path.Combine(dataFolder, "ca.pem"), Path.Combine(dataFolder, "ca.key.pem"));

        var gateway = new StandInGateway(config, ca);
        gateway._listener.Start();
        _ = gateway.AcceptAsync();
        gateway.Log($"Listening on 127.0.0.1:{gateway.Port}.");
        return Task.FromResult(gateway);
    }

    /// <summary>
    /// Sends a notification to every logged-in tunnel; returns how many were reached.
    /// </summary>
    public async Task<int> PushAsync(string method, JsonNode? parameters)
    {
        var sessions = _sessions.Keys.Where(s => s.LoggedIn).ToList();
        await Task.WhenAll(sessions.Select(s => s.PushAsync(method, parameters)));
        return sessions.Count;
    }

    /// <summary>
    /// The next client request, of any method and on any tunnel, is answered with this error code.
    /// </summary>
    public void SetNextError(int code) => _nextError = code;

    public Task SendRoutesAsync(bool excluded, params string[] routes) =>
        Task.WhenAll(_sessions.Keys.Select(s => s.SendRoutesAsync(excluded, routes)));

    public Task SendAppHealthAsync(uint total, uint unhealthy) =>
        Task.WhenAll(_sessions.Keys.Select(s => s.SendAppHealthAsync(total, unhealthy)));

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
    }

    internal int? TakeNextError()
    {
        var code = Interlocked.Exchange(ref _nextError, NoError);
        return code == NoError ? null : code;
    }

    internal void OnRequest(string method, JsonNode? parameters) => RequestReceived?.Invoke(method, parameters);

    internal void Log(string text) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [gateway] {text}");

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        await using (var ssl = new SslStream(client.GetStream()))
        {
            try
            {
                await ssl.AuthenticateAsServerAsync(_tls, _stop.Token);
            }
            catch (Exception e) when (e is AuthenticationException or IOException or OperationCanceledException)
            {
                Log($"TLS handshake failed: {e.Message}");
                return;
            }

            // A refused client certificate ends the tunnel here, before READY.
            var session = new GatewaySession(ssl, this);
            _sessions[session] = true;
            Log($"Tunnel up for '{ssl.RemoteCertificate?.Subject}'.");
            try
            {
                await session.RunAsync(_stop.Token);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or OperationCanceledException)
            {
                Log($"Tunnel closed: {e.Message}");
            }
            finally
            {
                _sessions.TryRemove(session, out _);
            }
        }
    }

    private bool ValidateClientCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is not X509Certificate2 clientCertificate)
        {
            Log("No client certificate.");
            return false;
        }

        using var caChain = new X509Chain();
        caChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        caChain.ChainPolicy.CustomTrustStore.Add(_ca);
        caChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (caChain.Build(clientCertificate))
        {
            return true;
        }

        Log($"Client certificate '{clientCertificate.Subject}' rejected: {string.Join(", ", caChain.ChainStatus.Select(s => s.StatusInformation.Trim()))}");
        return false;
    }

    /// <summary>
    /// A server certificate for the host name, "localhost" and 127.0.0.1, signed by the CA.
    /// </summary>
    private static X509Certificate2 CreateServerCertificate(X509Certificate2 ca, string hostName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={hostName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(hostName);
        if (hostName != "localhost")
        {
            names.AddDnsName("localhost");
        }

        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));

        var now = DateTimeOffset.UtcNow;
        // The certificate's validity is capped at the CA's own expiry when that comes within a
        // year.
        var notAfter = new DateTimeOffset(ca.NotAfter) < now.AddYears(1) ? new DateTimeOffset(ca.NotAfter) : now.AddYears(1);
        using var certificate = request.Create(ca, now.AddHours(-1), notAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = certificate.CopyWithPrivateKey(key);
        // Reloaded from PKCS#12 so that SslStream can use the key on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
