/*
 * User action that carries a name and remedy properties, with the remedy display name as its
 * source.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    [DataContract(Name = "EnterPasswordSamlAction", Namespace = "")]
    public class EnterPasswordSamlAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        public string Name { get; }

        /// <summary>
        /// The name parameter comes before message, unlike the other enter-password actions.
        /// Callers must keep this order.
        /// </summary>
        public EnterPasswordSamlAction(
            string id,
            string name,
            string message,
            RemedyProperties remedyProperties) : base(
            id,
            message,
            remedyProperties.DisplayName)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        public override string Type => "enterPasswordSaml";
    }
}
