namespace Shared.Http
{
    public static class HttpResponseCode
    {
        public const int BadRequest = 400;
        public const int Unauthorized = 401;
        public const int Forbidden = 403;
        public const int InternalServerError = 500;

        /// <summary>
        /// True for the statuses that mean the request's input (a password, a code) was refused.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == BadRequest || statusCode == Unauthorized || statusCode == Forbidden;
        }
    }
}
