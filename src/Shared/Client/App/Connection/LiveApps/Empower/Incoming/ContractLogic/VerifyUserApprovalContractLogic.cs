using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// verifyUserApproval: sends the current state again, so the UI sees whether a pending approval has
    /// been given.
    /// </summary>
    public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
    {
        public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SendCurrentState())
        {
        }
    }
}
