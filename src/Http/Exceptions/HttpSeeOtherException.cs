/*
 * An HttpException fixed to status 303, keeping the response body.
 */
namespace Shared.Http.Exceptions;

public class HttpSeeOtherException : HttpException
{
    public HttpSeeOtherException(string body) : base(303, body)
    {
    }
}
