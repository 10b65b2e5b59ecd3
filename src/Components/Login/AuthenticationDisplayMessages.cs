namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Texts of the login screen that depend on the identity provider.
    /// </summary>
    public class AuthenticationDisplayMessages
    {
        public AuthenticationDisplayMessages(string authenticationFailed)
        {
            AuthenticationFailed = authenticationFailed;
        }

        /// <summary>
        /// Shown when the controller refuses the credentials at the first sign-in.
        /// </summary>
        public string AuthenticationFailed { get; }
    }
}
