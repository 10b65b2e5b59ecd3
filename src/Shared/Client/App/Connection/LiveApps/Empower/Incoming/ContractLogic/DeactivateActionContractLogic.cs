using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// deactivateUserAction: the connection stops showing the prompt with this id; the prompt stays pending.
    /// </summary>
    public class DeactivateActionContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public DeactivateActionContractLogic(UserActionContract contract)
            : base(contract, logic =>
            {
                if (logic.ViewAction?.UserAction.Id == contract.Id)
                {
                    logic.ViewAction = null;
                    logic.ActionCenter.ActionCenter.SendCurrentState();
                }
            })
        {
        }
    }
}
