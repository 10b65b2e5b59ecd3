using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginMfaPush: submits the on-boarding push step; the UI keeps the code and waits for the push.
    /// </summary>
    public class LoginMfaPushContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public LoginMfaPushContractLogic(EmptyContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OnBoardingOtpAction>(null, action => action.WaitingPush = true))
        {
        }
    }
}
