using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setProfile: selects the named profile; a name that is no profile gives an error.
    /// </summary>
    public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        public SetProfileContractLogic(SetProfileContract contract)
            : base(contract, logic =>
            {
                if (!logic.ActionCenter.ActionCenter.SetupLogic.SelectProfile(contract.Profile))
                {
                    throw new InvalidOperationException($"No profile '{contract.Profile}'");
                }
            })
        {
        }
    }
}
