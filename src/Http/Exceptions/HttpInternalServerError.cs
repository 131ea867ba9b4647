/*
 * An HttpException fixed to status 500, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpInternalServerError : HttpException
{
    public HttpInternalServerError(string body) : base(500, body)
    {
    }
}
