/*
 * An HttpException fixed to status 401, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpUnauthorizedException : HttpException
{
    public HttpUnauthorizedException(string body) : base(401, body)
    {
    }
}
