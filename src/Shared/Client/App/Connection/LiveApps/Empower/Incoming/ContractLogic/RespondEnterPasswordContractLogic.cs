/*
 * Answers the password prompt with the contract's Id by submitting EnterPasswordCredentialsAction
 * after copying the contract's Password onto the action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondEnterPassword: submits the password entered again.
    /// </summary>
    public class RespondEnterPasswordContractLogic : EmpowerContractLogic<RespondCredentialsContract>
    {
        /// <summary>
        /// RespondCredentialsContract extends RespondGenericContract, which supplies Id, and
        /// Password is read when Process runs.
        /// </summary>
        public RespondEnterPasswordContractLogic(RespondCredentialsContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<EnterPasswordCredentialsAction>(contract.Id, action => action.Password = contract.Password))
        {
        }
    }
}
