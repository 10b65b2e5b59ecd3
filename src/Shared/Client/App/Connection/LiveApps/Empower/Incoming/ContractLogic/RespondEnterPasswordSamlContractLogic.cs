/*
 * Answers the SAML password prompt by submitting the EnterPasswordSamlAction named by the
 * contract's Id, with nothing set on the action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondEnterPasswordSaml: starts the SAML re-authentication.
    /// </summary>
    public class RespondEnterPasswordSamlContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// As in the certificate variant, only the id is passed to Submit.
        /// </summary>
        public RespondEnterPasswordSamlContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<EnterPasswordSamlAction>(contract.Id))
        {
        }
    }
}
