/*
 * Looks up the pending UserAction with the contract's id, makes it this connection's ViewAction,
 * and has the ActionCenter resend its state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// activateUserAction: the pending prompt with this id becomes the connection's screen.
    /// </summary>
    public class ActivateActionContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public ActivateActionContractLogic(UserActionContract contract)
            : base(contract, logic =>
            {
                // GetPendingAction throws when no such prompt is pending, so the view stays
                // unchanged and no state is sent.
                logic.ViewAction = new ViewAction(logic.ActionCenter.GetPendingAction<UserAction>(contract.Id));
                logic.ActionCenter.ActionCenter.SendCurrentState();
            })
        {
        }
    }
}
