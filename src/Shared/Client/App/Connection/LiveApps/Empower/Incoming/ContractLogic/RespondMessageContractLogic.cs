/*
 * Closes the message prompt with the contract's Id by calling Dismiss, not Submit, for the
 * DisplayMessageAction type.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondMessage: dismisses the message.
    /// </summary>
    public class RespondMessageContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// Nothing beyond the id is sent, and Process returns true once Dismiss returns.
        /// </summary>
        public RespondMessageContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Dismiss<DisplayMessageAction>(contract.Id))
        {
        }
    }
}
