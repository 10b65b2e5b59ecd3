/*
 * An HttpException fixed to status 412; a null message becomes "HTTP 412".
 */
namespace Shared.Http.Exceptions
{
    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string body, string message = null)
            : base(412, body, message)
        {
        }
    }
}
