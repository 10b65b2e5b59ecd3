/*
 * Sets the contract's thumbprint on the pending CertificateLoginAction, whatever its id, and
 * submits it. Submit throws when none is pending, so a late reply changes nothing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginCertificate: submits the pending certificate sign-in with the chosen certificate.
    /// </summary>
    public class LoginCertificateContractLogic : EmpowerContractLogic<LoginCertificateContract>
    {
        public LoginCertificateContractLogic(LoginCertificateContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<CertificateLoginAction>(null, action => action.SetCertificateThumbprint(contract.Thumbprint)))
        {
        }
    }
}
