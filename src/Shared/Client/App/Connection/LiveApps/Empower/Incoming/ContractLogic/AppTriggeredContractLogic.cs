/*
 * Forwards the contract's Id to ActionCenter.AppTriggered; no state of the connection itself
 * changes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// appTriggered: the user started this app shortcut.
    /// </summary>
    public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract>
    {
        public AppTriggeredContractLogic(AppTriggeredContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.AppTriggered(contract.Id))
        {
        }
    }
}
