/*
 * Writes the user name and password from Credentials into the sign-in request and keys the
 * on-boarding cookie by user name.
 */
using Newtonsoft.Json.Linq;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// User name and password; with them held, tokens are renewed without the user.
    /// </summary>
    public class CredentialProvider : IdentityProvider
    {
        public Credentials Credentials { get; set; }

        /// <summary>
        /// The user must act when either the credentials or the password is missing.
        /// </summary>
        public override bool RequireUiAction => Credentials?.Password == null;

        public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return Credentials?.Username;
        }

        public override void AddCredentials(JObject request)
        {
            base.AddCredentials(request);
            request["username"] = Credentials?.Username;
            // When Credentials is null, both fields are still written, with null values.
            request["password"] = Credentials?.Password;
        }
    }
}
