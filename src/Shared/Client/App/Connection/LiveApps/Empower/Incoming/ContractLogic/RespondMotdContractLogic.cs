/*
 * Closes the message-of-the-day prompt with the contract's Id by calling Dismiss for
 * MessageOfTheDayAction.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondMotd: dismisses the message of the day.
    /// </summary>
    public class RespondMotdContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// The dismiss runs inside Process, so a throw becomes an ErrorMessage result rather than
        /// escaping.
        /// </summary>
        public RespondMotdContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Dismiss<MessageOfTheDayAction>(contract.Id))
        {
        }
    }
}
