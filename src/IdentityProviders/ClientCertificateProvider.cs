using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Sign-in with a client certificate: data signed with its key, sent once, then discarded.
    /// </summary>
    public class ClientCertificateProvider : IdentityProvider
    {
        public SignedData SignedData { get; set; }

        public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;

        public override void DiscardToken()
        {
            SignedData = null;
        }

        public override void AddCredentials(JObject request)
        {
            base.AddCredentials(request);
            request["signedData"] = SignedData?.ToJson();
        }
    }
}
