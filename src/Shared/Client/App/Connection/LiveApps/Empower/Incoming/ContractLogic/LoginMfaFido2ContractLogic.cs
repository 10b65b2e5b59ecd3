/*
 * Turns a loginMfaFido2 request into a bare submit of the on-boarding OTP action, with no id and
 * no setter.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginMfaFido2: submits the on-boarding FIDO2 step.
    /// </summary>
    public class LoginMfaFido2ContractLogic : EmpowerContractLogic<EmptyContract>
    {
        /// <summary>
        /// The empty contract is only stored, and nothing in it is read.
        /// </summary>
        public LoginMfaFido2ContractLogic(EmptyContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OnBoardingOtpAction>(null))
        {
        }
    }
}
