using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setProfile: selects the named profile.
    /// </summary>
    public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        public SetProfileContractLogic(SetProfileContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetupLogic.SelectProfile(contract.Profile))
        {
        }
    }
}
