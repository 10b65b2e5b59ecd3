/*
 * Passes the contract's Name to SetDisplayName on the action center behind the Empower action
 * center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setDisplayName: renames the selected profile.
    /// </summary>
    public class SetDisplayNameContractLogic : EmpowerContractLogic<SetDisplayNameContract>
    {
        /// <summary>
        /// The name goes through as given, and the contract carries no profile.
        /// </summary>
        public SetDisplayNameContractLogic(SetDisplayNameContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetDisplayName(contract.Name))
        {
        }
    }
}
