using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A non-success HTTP response, with its status and raw body.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(int statusCode, string body, string message = null)
            : base(message ?? $"HTTP {statusCode}")
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }

        public string Body { get; }
    }
}
