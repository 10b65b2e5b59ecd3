/*
 * An HttpException fixed to status 406 that keeps the raw response body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string body, string message = null)
            : base(406, body, message)
        {
        }
    }
}
