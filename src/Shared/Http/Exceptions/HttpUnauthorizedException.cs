/*
 * An HttpException fixed to status 401 that keeps the raw response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string body, string message = null)
            : base(401, body, message)
        {
        }
    }
}
