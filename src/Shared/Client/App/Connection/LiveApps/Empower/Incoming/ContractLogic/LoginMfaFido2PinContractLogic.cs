/*
 * Turns a loginMfaFido2Pin request into a submit of the on-boarding OTP action, copying the
 * contract's Pin into Fido2Pin rather than Otp.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginMfaFido2Pin: submits the on-boarding FIDO2 step with its PIN.
    /// </summary>
    public class LoginMfaFido2PinContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
    {
        /// <summary>
        /// It reuses LoginMfaCodeContract, whose same Pin field feeds Otp in
        /// LoginMfaCodeContractLogic.
        /// </summary>
        public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OnBoardingOtpAction>(null, action => action.Fido2Pin = contract.Pin))
        {
        }
    }
}
