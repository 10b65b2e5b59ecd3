/*
 * User action that asks for a credentials password. The remedy display name is used as the source,
 * and the entered Password is set on the action later.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    [DataContract(Name = "EnterPasswordCredentialsAction", Namespace = "")]
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        /// <summary>
        /// remedyProperties must not be null, because its DisplayName is read in the base call.
        /// </summary>
        public EnterPasswordCredentialsAction(
            string id,
            string message,
            RemedyProperties remedyProperties

        ) : base(
            id,
            message,
            remedyProperties.DisplayName
        )
        {
            RemedyProperties = remedyProperties;
        }

        /// <summary>
        /// The password shows as asterisks, or as empty when unset, so logging ToString does not
        /// expose it.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "********")}";
        }
        
        public override string Type => "enterPasswordCredentials";
    }
}
