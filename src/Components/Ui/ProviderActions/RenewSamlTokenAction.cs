using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action to inform that SAML token is about to expire.
    /// </summary>
    public class RenewSamlTokenAction : RenewUserAction
    {
        private const string FixedId = "renew-saml";

        /// <summary>
        /// Fixed id, so there is one SAML renewal action per id.
        /// </summary>
        public RenewSamlTokenAction(string name) : base(FixedId, name)
        {
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }
        
        public override string Type => "renewSaml";
    }
}
