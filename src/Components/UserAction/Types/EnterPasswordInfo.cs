using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// The answer to an "enter password" remedy: a password, a SAML token or signed data.
    /// </summary>
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The answer to a reason remedy, which earns the claim like a password.
        /// </summary>
        public string Reason { get; set; }

        public string SamlToken { get; set; }

        public SignedData SignedData { get; set; }

        public override string ToString()
        {
            var kind = !string.IsNullOrEmpty(SamlToken) ? "SAML token" : SignedData != null ? "signed data" : "password";
            return $"RemedyProperties: {RemedyProperties}, with {kind}";
        }
    }
}
