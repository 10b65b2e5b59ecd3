using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action notifying the user about imminent password expiration.
    /// </summary>
    public class RenewCredentialsAction : RenewUserAction
    {
        private const string FixedId = "renew-credentials";

        public RenewCredentialsAction(string name) : base(FixedId, name)
        {
        }

        /// <summary>
        /// Left null until the user supplies a new password.
        /// </summary>
        public string Password { get; set; }
        
        public override string Type => "renewCredentials";
    }
}
