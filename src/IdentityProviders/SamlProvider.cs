using Newtonsoft.Json.Linq;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Sign-in at an external page: without a token the controller redirects there (SeeOther); the token the
    /// page hands back is sent once, then discarded.
    /// </summary>
    public class SamlProvider : IdentityProvider
    {
        public string SamlToken { get; set; }

        public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;

        public override void DiscardToken()
        {
            SamlToken = null;
        }

        public override void AddCredentials(JObject request)
        {
            base.AddCredentials(request);
            request["samlToken"] = SamlToken;
        }
    }
}
