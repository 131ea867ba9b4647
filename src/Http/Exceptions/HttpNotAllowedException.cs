/*
 * An HttpException fixed to status 405, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAllowedException : HttpException
{
    public HttpNotAllowedException(string body) : base(405, body)
    {
    }
}
