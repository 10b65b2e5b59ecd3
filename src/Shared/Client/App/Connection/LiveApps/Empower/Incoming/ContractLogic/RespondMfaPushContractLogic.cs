using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondMfaPush: submits the push step, which then waits for the push.
    /// </summary>
    public class RespondMfaPushContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public RespondMfaPushContractLogic(UserActionContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OtpAction>(contract.Id))
        {
        }
    }
}
