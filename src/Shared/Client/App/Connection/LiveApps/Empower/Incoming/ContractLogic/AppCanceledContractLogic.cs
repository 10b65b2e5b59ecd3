/*
 * Passes a UI connection's cancel notice straight to ActionCenter.AppCanceled; nothing in the
 * contract is read.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// appCanceled: the user cancelled starting the app.
    /// </summary>
    public class AppCanceledContractLogic : EmpowerContractLogic<AppCanceledContract>
    {
        public AppCanceledContractLogic(AppCanceledContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.AppCanceled())
        {
        }
    }
}
