namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 303: the request continues at Location (an external identity provider's page).
    /// </summary>
    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string location, string body, string message = null)
            : base(303, body, message)
        {
            Location = location;
        }

        public string Location { get; }
    }
}
