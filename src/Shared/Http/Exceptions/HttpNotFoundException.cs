/*
 * An HttpException fixed to status 404 that keeps the raw response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string body, string message = null)
            : base(404, body, message)
        {
        }
    }
}
