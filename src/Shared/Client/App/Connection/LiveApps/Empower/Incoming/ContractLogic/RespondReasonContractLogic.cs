/*
 * Answers the reason prompt with the contract's Id by submitting ReasonAction after copying the
 * contract's Reason onto the action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondReason: submits the reason.
    /// </summary>
    public class RespondReasonContractLogic : EmpowerContractLogic<RespondReasonContract>
    {
        /// <summary>
        /// Reason is read from the contract when Process runs, not at construction.
        /// </summary>
        public RespondReasonContractLogic(RespondReasonContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<ReasonAction>(contract.Id, action => action.Reason = contract.Reason))
        {
        }
    }
}
