/*
 * Passes the contract's Locale string to SetLocale on the action center behind the Empower action
 * center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setLocale: shows the messages in this locale.
    /// </summary>
    public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
    {
        /// <summary>
        /// The locale string is passed as given, with no parsing here.
        /// </summary>
        public SetLocaleContractLogic(SetLocaleContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetLocale(contract.Locale))
        {
        }
    }
}
