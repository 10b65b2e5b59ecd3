using System;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Profile
{
    /// <summary>
    /// One controller profile made from a profile URL: where the controller is, the fingerprint its
    /// CA must have, and the identity provider to sign in with.
    /// </summary>
    public class SetupProfile
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string CaFingerprint { get; set; }
        public string IdentityProviderName { get; set; }

        /// <summary>
        /// Whether the user asked to keep the credentials; cleared by a logout that removes them.
        /// </summary>
        public bool RememberMe { get; set; }

        [JsonIgnore]
        public ControllerUrl ControllerUrl => new ControllerUrl(new Uri(Url));

        /// <summary>
        /// Holds only the name; the sign-in looks the provider up at the controller.
        /// </summary>
        [JsonIgnore]
        public IdentityProvider IdentityProvider => new IdentityProvider { Name = IdentityProviderName };
    }
}
