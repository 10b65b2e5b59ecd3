/*
 * An HttpException fixed to status 500 that keeps the raw response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string body, string message = null)
            : base(500, body, message)
        {
        }
    }
}
