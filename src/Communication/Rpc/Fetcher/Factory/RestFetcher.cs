/*
 * Sends JSON requests to one controller base URL over a lazily created HttpClient and maps each
 * outcome to an exception callers can tell apart. Fetch and Upload build a request, and Send adds
 * the authorization header and runs it through Run. Run turns transport errors and timeouts into
 * IOException but lets certificate rejections through as CertificateInvalidException. Connect uses
 * the same certificate callback on a raw socket, so a reachability check and a real request judge
 * the server alike. ResetConnection and Dispose drop the shared client, and the next request
 * builds a new one.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// IRestFetcher over HttpClient. With a CA PEM, HTTPS trusts exactly that CA (the hostname is still checked);
/// without one, any server certificate is accepted (trust on first use: the caller checks the CA fingerprint).
/// </summary>
public class RestFetcher : IRestFetcher
{
    private readonly Uri _baseUrl;
    /// <summary>
    /// Null when no CA PEM was given, which makes ValidateServerCertificate accept any certificate.
    /// </summary>
    private readonly X509Certificate2Collection _trustedCa;
    private readonly int _timeoutSeconds;
    /// <summary>
    /// Created on first use and cleared by ResetConnection, which is why it is not readonly.
    /// </summary>
    private HttpClient _client;

    public RestFetcher(Uri baseUrl, string? caCertificatePem, int connectionTimeoutSeconds)
    {
        _baseUrl = baseUrl;
        _timeoutSeconds = connectionTimeoutSeconds;
        // An empty string is treated like null, so nothing is pinned.
        if (!string.IsNullOrEmpty(caCertificatePem))
        {
            _trustedCa = new X509Certificate2Collection();
            // Every certificate in the PEM is imported, and each of them serves as an accepted
            // root.
            _trustedCa.ImportFromPem(caCertificatePem);
        }
    }

    /// <summary>
    /// Redirects are off so that a 303 reaches Send and becomes HttpSeeOtherException instead of
    /// being followed. ConnectTimeout limits only the setup of a connection.
    /// </summary>
    private HttpClient Client => _client ??= new HttpClient(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(_timeoutSeconds),
        SslOptions = { RemoteCertificateValidationCallback = ValidateServerCertificate }
    })
    {
        // The client's own timeout is disabled; each request is limited by the token Send creates,
        // which lets extraTimeout vary per call.
        Timeout = Timeout.InfiniteTimeSpan
    };

    public void Connect()
    {
        Run(() =>
        {
            // One budget covers both the TCP connect and the TLS handshake.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds));
            using var tcp = new TcpClient();
            tcp.ConnectAsync(_baseUrl.Host, _baseUrl.Port, cancellation.Token).AsTask().GetAwaiter().GetResult();
            if (_baseUrl.Scheme == Uri.UriSchemeHttps)
            {
                // With the same callback, a server outside the pinned CA fails the handshake with
                // CertificateInvalidException, which Run passes on even when it arrives wrapped.
                using var ssl = new SslStream(tcp.GetStream(), false, ValidateServerCertificate);
                ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _baseUrl.Host }, cancellation.Token)
                    .GetAwaiter().GetResult();
            }
            // The value exists only because Run is generic.
            return true;
        });
    }

    public void ResetConnection()
    {
        // Interlocked.Exchange takes the client out before disposing it, so two concurrent resets
        // dispose it at most once.
        Interlocked.Exchange(ref _client, null)?.Dispose();
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout = 0)
    {
        // The method is the text before the first colon: "GET:/api/x?y=1" gives GET and
        // "/api/x?y=1".
        var separator = location.IndexOf(':');
        using var request = new HttpRequestMessage(new HttpMethod(location[..separator]), CreateUri(location[(separator + 1)..]));
        // Null data sends the request with no body at all.
        if (data != null)
        {
            request.Content = new StringContent(Serializer.ToJson(data), Encoding.UTF8, "application/json");
        }

        var body = Send(request, header, extraTimeout);
        // An empty or whitespace body, as with a 204, returns default instead of failing to parse.
        if (string.IsNullOrWhiteSpace(body))
        {
            return default;
        }

        try
        {
            return Serializer.ToObject<TOut>(body);
        }
        catch (JsonException e)
        {
            // The message names the location that sent the bad JSON.
            throw new FormatException($"Invalid JSON from {location}: {e.Message}", e);
        }
    }

    public void Upload(string uriWithQuery, string filePath, AuthorizationHeader header)
    {
        // The file stays open until the request is disposed at the end of the method.
        using var file = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, CreateUri(uriWithQuery))
        {
            Content = new MultipartFormDataContent { { new StreamContent(file), "file", Path.GetFileName(filePath) } }
        };
        // The response body is ignored, but a non-2xx status still throws.
        Send(request, header, 0);
    }

    public void Dispose()
    {
        ResetConnection();
    }

    private Uri CreateUri(string pathAndQuery) => new(_baseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + pathAndQuery);

    /// <summary>
    /// Sends the request and returns the body of a 2xx answer; other statuses throw their HttpException.
    /// </summary>
    private string Send(HttpRequestMessage request, AuthorizationHeader header, int extraTimeout)
    {
        // The value is added without validation, so it is sent exactly as given.
        if (header?.Authorization != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        return Run(() =>
        {
            // The budget is the connection timeout plus extraTimeout, e.g. 10 + 20 = 30 seconds,
            // and it covers sending the request and reading the whole body.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds + extraTimeout));
            using var response = Client.Send(request, cancellation.Token);
            using var reader = new StreamReader(response.Content.ReadAsStream(cancellation.Token));
            // The body is read before the status check so that error exceptions carry the server's
            // text.
            var body = reader.ReadToEnd();
            var status = (int)response.StatusCode;
            if (status is >= 200 and < 300)
            {
                return body;
            }

            // Any status not listed, including other 3xx codes since redirects are off, becomes a
            // plain HttpException with its code.
            throw status switch
            {
                303 => new HttpSeeOtherException(body),
                401 => new HttpUnauthorizedException(body),
                402 => new HttpLicenseException(body),
                404 => new HttpNotFoundException(body),
                405 => new HttpNotAllowedException(body),
                406 => new HttpNotAcceptableException(body),
                412 => new HttpPreconditionFailedException(body),
                500 => new HttpInternalServerError(body),
                _ => new HttpException(status, body)
            };
        });
    }

    /// <summary>
    /// Runs a network action; a refused certificate surfaces as CertificateInvalidException, other transport
    /// failures and timeouts as IOException.
    /// </summary>
    private static T Run<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (CertificateInvalidException)
        {
            // Passed on unchanged, ahead of the filter below that would wrap it.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or SocketException or AuthenticationException
                                       or OperationCanceledException or ObjectDisposedException)
        {
            // A rejection thrown by the certificate callback can arrive wrapped, e.g. inside
            // HttpRequestException or AuthenticationException, so the chain of inner exceptions is
            // searched and the first match is rethrown.
            for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is CertificateInvalidException invalid)
                {
                    throw invalid;
                }
            }

            // Only the internal timeout tokens are passed to these actions, so a cancellation
            // means a timeout. Exceptions outside the filter, such as HttpException subclasses,
            // propagate unchanged.
            throw new IOException(e is OperationCanceledException ? "The request timed out." : e.Message, e);
        }
    }

    /// <summary>
    /// Accepts any certificate while no CA is pinned; otherwise requires the hostname to match and the chain to end
    /// in the pinned CA, and throws CertificateInvalidException when not.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Trust on first use: with no CA pinned, name and chain errors are both ignored.
        if (_trustedCa == null)
        {
            return true;
        }

        // A missing certificate or a hostname mismatch throws with false, and a chain that fails
        // to reach the pinned CA throws with true below. Chain errors against the system store are
        // ignored because the chain is rebuilt here.
        if (certificate == null || (errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
        {
            throw new CertificateInvalidException(false);
        }

        using var pinned = new X509Chain();
        // Only the pinned certificates count as roots and system roots are ignored; revocation is
        // not checked.
        pinned.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        pinned.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        pinned.ChainPolicy.CustomTrustStore.AddRange(_trustedCa);
        if (chain != null)
        {
            // Intermediates that came with the server's chain are reused so the new chain can
            // reach the pinned CA.
            pinned.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
        }

        // The callback can receive a plain X509Certificate, so that case is reloaded from its raw
        // DER before the chain is built.
        if (!pinned.Build(certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData())))
        {
            throw new CertificateInvalidException(true);
        }

        return true;
    }
}
