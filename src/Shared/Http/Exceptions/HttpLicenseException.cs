namespace Shared.Http.Exceptions
{
    /// <summary>
    /// The controller's licence limit refused the request (HTTP 402).
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public const int LicenseStatusCode = 402;

        public HttpLicenseException(string body, string message = null)
            : base(LicenseStatusCode, body, message)
        {
        }
    }
}
