/*
 * Submits the contract's username, password, remember-me and stored-credentials choice on the
 * pending CredentialsLoginAction of any id, never going to setup. With none pending,
 * GetPendingAction throws and nothing is submitted.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginCredentials: submits the pending credentials sign-in.
    /// </summary>
    public class LoginCredentialsContractLogic : EmpowerContractLogic<LoginCredentialsContract>
    {
        public LoginCredentialsContractLogic(LoginCredentialsContract contract)
            : base(contract, logic => logic.ActionCenter.GetPendingAction<CredentialsLoginAction>().Submit(contract.Username, contract.Password,
                contract.RememberMe, gotoSetup: false, useStoredCredentials: contract.UseStoredCredentials))
        {
        }
    }
}
