using System.Security.Cryptography.X509Certificates;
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

        /// <summary>
        /// The certificate chosen at sign-in; a password re-entry or a renewal signs with it anew.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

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
