/*
 * Turns a removeProfile request into a call to the setup logic's RemoveProfile with the named
 * profile.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// removeProfile: removes the named profile.
    /// </summary>
    public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        /// <summary>
        /// Profile goes through as given, and anything RemoveProfile throws becomes an ErrorMessage
        /// result in ContractResponse.
        /// </summary>
        public RemoveProfileContractLogic(SetProfileContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetupLogic.RemoveProfile(contract.Profile))
        {
        }
    }
}
