using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action to inform that certificate is about to expire.
    /// </summary>
    public class RenewCertificateAction : RenewUserAction
    {
        private const string FixedId = "renew-certificate";

        /// <summary>
        /// The name is used both as the message and as Name.
        /// </summary>
        public RenewCertificateAction(string name) : base(FixedId, name)
        {
        }
        public override string ToString()
        {
            return "Name: " + Name;
        }
        
        public override string Type => "renewCertificate";
    }
}
