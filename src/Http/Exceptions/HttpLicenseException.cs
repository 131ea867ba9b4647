namespace Shared.Http.Exceptions;

/// <summary>
/// The controller's licence limit is reached (HTTP 402).
/// </summary>
public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string body) : base(402, body)
    {
    }
}
