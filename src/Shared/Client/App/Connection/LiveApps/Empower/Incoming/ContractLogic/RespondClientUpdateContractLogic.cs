/*
 * Answers the client update prompt named by the contract's Id by submitting the
 * NewClientUpdateAction with that id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// respondClientUpdate: accepts the client update.
    /// </summary>
    public class RespondClientUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        /// <summary>
        /// The submit carries no setter, so only the id reaches the action.
        /// </summary>
        public RespondClientUpdateContractLogic(RespondGenericContract contract)
            : base(contract, logic => logic.ActionCenter.Submit<NewClientUpdateAction>(contract.Id))
        {
        }
    }
}
