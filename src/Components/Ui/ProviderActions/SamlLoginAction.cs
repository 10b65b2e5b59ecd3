/*
 * SAML login action that adds only an in-progress flag, which is not marked as a data member.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    [DataContract(Name = "SamlLoginAction", Namespace = "")]
    public class SamlLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
    }
}
