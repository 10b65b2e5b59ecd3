/*
 * Answers the second-factor prompt with the contract's Id by submitting OtpAction with the
 * contract's Pin copied into Otp.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondMfaCode: submits the code.
    /// </summary>
    public class RespondMfaContractLogic : EmpowerContractLogic<RespondMfaContract>
    {
        /// <summary>
        /// The login variant uses OnBoardingOtpAction and passes no id instead.
        /// </summary>
        public RespondMfaContractLogic(RespondMfaContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OtpAction>(contract.Id, action => action.Otp = contract.Pin))
        {
        }
    }
}
