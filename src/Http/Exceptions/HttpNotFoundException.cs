/*
 * An HttpException fixed to status 404, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpNotFoundException : HttpException
{
    public HttpNotFoundException(string body) : base(404, body)
    {
    }
}
