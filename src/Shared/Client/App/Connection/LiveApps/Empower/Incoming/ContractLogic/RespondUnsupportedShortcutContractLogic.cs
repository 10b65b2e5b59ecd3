/*
 * Closes the unsupported shortcut prompt with the contract's Id by calling Dismiss for
 * UnsupportedShortcutAction, not Submit.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondUnsupportedShortcut: dismisses the unsupported shortcut notice.
    /// </summary>
    public class RespondUnsupportedShortcutContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// As with the message prompts, the result is true once Dismiss returns, or an ErrorMessage
        /// if it throws.
        /// </summary>
        public RespondUnsupportedShortcutContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Dismiss<UnsupportedShortcutAction>(contract.Id))
        {
        }
    }
}
