/*
 * Answers the credential renewal prompt with the contract's Id by submitting
 * RenewCredentialsAction with the contract's Password copied onto it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondRenewCredentials: submits the password for the renewal.
    /// </summary>
    public class RespondRenewCredentialsContractLogic : EmpowerContractLogic<RespondCredentialsContract>
    {
        /// <summary>
        /// It shares RespondCredentialsContract with respondEnterPassword, and only the action type
        /// differs.
        /// </summary>
        public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<RenewCredentialsAction>(contract.Id, action => action.Password = contract.Password))
        {
        }
    }
}
