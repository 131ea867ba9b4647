using System.Net;

namespace Shared.Http.Exceptions;

/// <summary>
/// A non-success HTTP answer. Not an IOException: the server was reached and answered.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string body) : base($"HTTP {statusCode} {(HttpStatusCode)statusCode}")
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string Body { get; }
}
