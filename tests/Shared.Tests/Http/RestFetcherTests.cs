/*
 * Tests RestFetcher against TestServer, a small raw HTTP server on a loopback port. TestServer
 * answers each connection once with a fixed status and body, or echoes the request body, and keeps
 * the last request text for assertions. The tests cover status-to-exception mapping, the request
 * line, headers and body, refused connections, and TLS with locally made certificates. They check
 * CA pinning, an absent CA and a host name the certificate does not name.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Xunit;

namespace Shared.Tests.Http;

public class RestFetcherTests
{
    public class Item
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    /// <summary>
    /// Each listed status maps to its own exception type; 418 has no special type and falls back to
    /// the base HttpException.
    /// </summary>
    [Theory]
    [InlineData(303, typeof(HttpSeeOtherException))]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(402, typeof(HttpLicenseException))]
    [InlineData(404, typeof(HttpNotFoundException))]
    [InlineData(405, typeof(HttpNotAllowedException))]
    [InlineData(406, typeof(HttpNotAcceptableException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(500, typeof(HttpInternalServerError))]
    [InlineData(418, typeof(HttpException))]
    public void StatusMapsToItsException(int status, Type expected)
    {
        using var server = new TestServer(status, "{\"message\":\"no\"}");
        using var fetcher = new RestFetcher(server.Url, null, 5);

        // The route string carries the verb and the path separated by a colon.
        var e = Assert.Throws(expected, () => fetcher.Fetch<Item, object>("GET:/x/", null, null));

        Assert.Equal(status, ((HttpException)e).StatusCode);
        Assert.Equal("{\"message\":\"no\"}", ((HttpException)e).Body);
    }

    [Fact]
    public void JsonRoundTrip_SendsVerbPathQueryAndHeader_EmptyBodyGivesDefault()
    {
        // A null body makes the server echo the request body, so the parsed result is the item
        // that was sent.
        using var server = new TestServer(200, null);
        using var fetcher = new RestFetcher(server.Url, null, 5);

        var result = fetcher.Fetch<Item, object>("POST:/items/?name=a%20b", new Item { Name = "x", Count = 3 },
            new AuthorizationHeader { Authorization = "Bearer abc" });

        Assert.Equal("x", result.Name);
        Assert.Equal(3, result.Count);
        Assert.StartsWith("POST /items/?name=a%20b HTTP/1.1", server.Request);
        Assert.Contains("Authorization: Bearer abc", server.Request);
        // The request body comes last in the stored text, after the blank line ending the headers.
        Assert.EndsWith("{\"name\":\"x\",\"count\":3}", server.Request);

        using var empty = new TestServer(200, "");
        using var emptyFetcher = new RestFetcher(empty.Url, null, 5);
        // An empty response body yields the default for Item, which is null.
        Assert.Null(emptyFetcher.Fetch<Item, object>("GET:/items/", null, null));
    }

    [Fact]
    public void RefusedConnection_IsIOException()
    {
        // Takes a free port from the OS and closes it again, so a connect to it is normally
        // refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var fetcher = new RestFetcher(new Uri($"http://127.0.0.1:{port}/"), null, 5);

        Assert.Throws<IOException>(() => fetcher.Fetch<Item, object>("GET:/", null, null));
        Assert.Throws<IOException>(() => fetcher.Connect());
    }

    [Fact]
    public void Https_TrustsOnlyThePinnedCa_AndChecksTheHostname()
    {
        var ca = CreateCa();
        var otherCa = CreateCa();
        using var server = new TestServer(200, "{\"name\":\"ok\"}", CreateServerCertificate(ca));
        var url = new Uri($"https://127.0.0.1:{server.Url.Port}/");

        // Pinned to the issuing CA: both Connect and Fetch succeed.
        using (var pinned = new RestFetcher(url, ca.ExportCertificatePem(), 5))
        {
            pinned.Connect();
            Assert.Equal("ok", pinned.Fetch<Item, object>("GET:/", null, null).Name);
        }

        // Without a CA the fetcher still accepts the server, as the test name's first use
        // suggests.
        using (var firstUse = new RestFetcher(url, null, 5))
        {
            Assert.Equal("ok", firstUse.Fetch<Item, object>("GET:/", null, null).Name);
        }

        using (var wrongCa = new RestFetcher(url, otherCa.ExportCertificatePem(), 5))
        {
            // Another CA fails with InvalidCa set, on Fetch as well as on Connect.
            Assert.True(Assert.Throws<CertificateInvalidException>(() => wrongCa.Fetch<Item, object>("GET:/", null, null)).InvalidCa);
            Assert.True(Assert.Throws<CertificateInvalidException>(() => wrongCa.Connect()).InvalidCa);
        }

        using var wrongName = new RestFetcher(new Uri($"https://localhost:{server.Url.Port}/"), ca.ExportCertificatePem(), 5);
        // Right CA but a host name the certificate lacks: still a certificate error, but InvalidCa
        // is false.
        Assert.False(Assert.Throws<CertificateInvalidException>(() => wrongName.Fetch<Item, object>("GET:/", null, null)).InvalidCa);
    }

    private static X509Certificate2 CreateCa()
    {
        // Self-signed and marked as a CA through basic constraints, valid from a day ago to a day
        // ahead.
        var request = new CertificateRequest("CN=Test CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// A server certificate for 127.0.0.1 only (so "localhost" does not match).
    /// </summary>
    private static X509Certificate2 CreateServerCertificate(X509Certificate2 ca)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=server", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Signed by the CA with serial bytes 1, 2, 3, 4, valid for about half a day.
        using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12), [1, 2, 3, 4]);
        using var withKey = signed.CopyWithPrivateKey(key);
        // Round-trips through PKCS#12 so that the certificate comes back as one loaded certificate
        // with its private key, ready for AuthenticateAsServerAsync.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// One answer per connection on 127.0.0.1: the given status and body, or the request body echoed when body is null.
    /// </summary>
    private sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose; Url reads the chosen port back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public TestServer(int status, string body, X509Certificate2 certificate = null)
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // The accept call sits outside the try, so once Dispose stops the listener the
                // pending accept throws and this loop ends.
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    try
                    {
                        Stream stream = client.GetStream();
                        if (certificate != null)
                        {
                            var ssl = new SslStream(stream);
                            await ssl.AuthenticateAsServerAsync(certificate);
                            stream = ssl;
                        }

                        var reader = new StreamReader(stream, Encoding.UTF8);
                        var request = new StringBuilder();
                        var length = 0;
                        // Reads header lines up to the blank line, or until the stream ends and
                        // gives null.
                        for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        {
                            request.Append(line).Append("\r\n");
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            {
                                // Skips the 15 characters of "Content-Length:"; int.Parse accepts
                                // the leading space.
                                length = int.Parse(line[15..]);
                            }
                        }

                        // The length is in bytes but is read as chars; the two agree for the ASCII
                        // bodies these tests send.
                        var content = new char[length];
                        if (length > 0)
                        {
                            await reader.ReadBlockAsync(content);
                        }

                        // Keeps headers, the blank line and the body as one string for the tests
                        // to inspect.
                        Request = request.Append("\r\n").Append(content).ToString();
                        var answer = body ?? new string(content);
                        var bytes = Encoding.UTF8.GetBytes(
                            $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(answer)}\r\nConnection: close\r\n\r\n{answer}");
                        await stream.WriteAsync(bytes);
                    }
                    catch (Exception)
                    {
                        // A refused handshake ends only this connection.
                    }
                }
            });
        }

        public string Request { get; private set; }

        /// <summary>
        /// Always http; the TLS test builds its own https URL from this port.
        /// </summary>
        public Uri Url => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");

        public void Dispose() => _listener.Stop();
    }
}
