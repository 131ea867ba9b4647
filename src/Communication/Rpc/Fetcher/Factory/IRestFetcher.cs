namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// A JSON REST client for one server. Non-success statuses throw HttpException subclasses, network failures
/// IOException, a refused server certificate CertificateInvalidException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    /// <summary>
    /// Opens a connection (with the TLS handshake for https) to check that the server is reachable and trusted.
    /// </summary>
    void Connect();

    /// <summary>
    /// Drops open connections; the next request opens a new one.
    /// </summary>
    void ResetConnection();

    /// <summary>
    /// Sends data (if not null) as JSON to location "VERB:/path?query" and returns the JSON answer
    /// (default when the body is empty). extraTimeout seconds are added to the connection timeout.
    /// </summary>
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout = 0);

    /// <summary>
    /// POSTs the file as multipart/form-data (field "file") to the path with query.
    /// </summary>
    void Upload(string uriWithQuery, string filePath, AuthorizationHeader header);
}
