/*
 * An HttpException fixed to status 412, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpPreconditionFailedException : HttpException
{
    public HttpPreconditionFailedException(string body) : base(412, body)
    {
    }
}
