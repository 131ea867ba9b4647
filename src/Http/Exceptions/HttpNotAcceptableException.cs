/*
 * An HttpException fixed to status 406, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string body) : base(406, body)
    {
    }
}
