/*
 * Accepts the certificate renewal prompt by submitting the RenewCertificateAction whose id the
 * contract carries, with nothing set on it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondRenewCertificate: accepts the certificate renewal.
    /// </summary>
    public class RespondRenewCertificateContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// Only the id reaches Submit, and Process returns true once it returns.
        /// </summary>
        public RespondRenewCertificateContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<RenewCertificateAction>(contract.Id))
        {
        }
    }
}
