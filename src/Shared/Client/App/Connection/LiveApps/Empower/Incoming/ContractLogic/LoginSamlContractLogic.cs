using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// loginSaml: submits the pending SAML sign-in, unless its login is already in progress.
    /// </summary>
    public class LoginSamlContractLogic : EmpowerContractLogic<LoginSamlContract>
    {
        public LoginSamlContractLogic(LoginSamlContract contract)
            : base(contract, logic =>
            {
                var action = logic.ActionCenter.GetPendingAction<SamlLoginAction>();
                if (!action.LoginInProgress)
                {
                    action.SubmitWithLinks(false);
                }
            })
        {
        }
    }
}
