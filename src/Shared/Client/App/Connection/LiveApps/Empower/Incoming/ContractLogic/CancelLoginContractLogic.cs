using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// cancelLogin: cancels the pending sign-in step, so the login goes back to the sign-in form.
    /// </summary>
    public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public CancelLoginContractLogic(EmptyContract contract)
            : base(contract, logic => logic.ActionCenter.GetPendingAction<LoginAction>().Cancel())
        {
        }
    }
}
