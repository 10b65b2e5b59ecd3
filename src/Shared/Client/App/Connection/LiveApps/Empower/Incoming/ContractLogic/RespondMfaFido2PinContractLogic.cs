/*
 * Answers the FIDO2 prompt with the contract's Id by submitting OtpAction with the contract's Pin
 * in Fido2Pin.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondMfaFido2Pin: submits the FIDO2 step with its PIN.
    /// </summary>
    public class RespondMfaFido2PinContractLogic : EmpowerContractLogic<RespondMfaContract>
    {
        /// <summary>
        /// It uses the same contract as respondMfaCode, but the Pin goes to Fido2Pin instead of
        /// Otp.
        /// </summary>
        public RespondMfaFido2PinContractLogic(RespondMfaContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<OtpAction>(contract.Id, action => action.Fido2Pin = contract.Pin))
        {
        }
    }
}
