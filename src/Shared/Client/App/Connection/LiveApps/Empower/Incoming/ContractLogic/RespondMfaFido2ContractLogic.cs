/*
 * Answers the FIDO2 prompt by submitting the OtpAction named by the contract's Id, with no values
 * set.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondMfaFido2: submits the FIDO2 step.
    /// </summary>
    public class RespondMfaFido2ContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// It shares OtpAction with respondMfaCode, and only the missing setter tells the two
        /// apart.
        /// </summary>
        public RespondMfaFido2ContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OtpAction>(contract.Id))
        {
        }
    }
}
