/*
 * Passes the contract's AutoStart flag to SetAutoStart on the action center behind the Empower
 * action center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setAutoStart: changes and stores the auto-start setting.
    /// </summary>
    public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract>
    {
        /// <summary>
        /// No prompt id is needed, and the flag is passed as is.
        /// </summary>
        public SetAutoStartContractLogic(SetAutoStartContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetAutoStart(contract.AutoStart))
        {
        }
    }
}
