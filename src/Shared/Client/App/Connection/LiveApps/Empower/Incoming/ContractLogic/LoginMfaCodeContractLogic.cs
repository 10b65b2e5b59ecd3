/*
 * Turns a loginMfaCode request into a submit of the on-boarding OTP action, with the contract's
 * Pin as its Otp.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginMfaCode: submits the on-boarding code.
    /// </summary>
    public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
    {
        /// <summary>
        /// The lambda captures the contract, so Pin is read only when Process runs, and null is
        /// passed instead of a prompt id.
        /// </summary>
        public LoginMfaCodeContractLogic(LoginMfaCodeContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OnBoardingOtpAction>(null, action => action.Otp = contract.Pin))
        {
        }
    }
}
