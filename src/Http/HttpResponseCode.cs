namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// True for 4xx statuses: the server refused what was sent (e.g. a wrong password or OTP), not failed itself.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is >= 400 and < 500;
}
