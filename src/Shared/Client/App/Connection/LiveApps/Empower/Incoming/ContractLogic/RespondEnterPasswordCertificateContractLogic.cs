/*
 * Answers the certificate password prompt by submitting the EnterPasswordCertificateAction whose
 * id the contract carries, with no values set on it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondEnterPasswordCertificate: confirms the certificate proof.
    /// </summary>
    public class RespondEnterPasswordCertificateContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// Process returns true after the submit, and a throw becomes an ErrorMessage result
        /// instead.
        /// </summary>
        public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<EnterPasswordCertificateAction>(contract.Id))
        {
        }
    }
}
