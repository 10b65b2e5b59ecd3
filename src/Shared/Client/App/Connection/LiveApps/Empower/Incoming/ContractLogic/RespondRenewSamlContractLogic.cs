/*
 * Accepts the SAML renewal prompt by submitting the RenewSamlTokenAction named by the contract's
 * Id, with nothing set on it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondRenewSaml: accepts the SAML renewal.
    /// </summary>
    public class RespondRenewSamlContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// Process returns true after the submit, and failures come back as an ErrorMessage.
        /// </summary>
        public RespondRenewSamlContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<RenewSamlTokenAction>(contract.Id))
        {
        }
    }
}
