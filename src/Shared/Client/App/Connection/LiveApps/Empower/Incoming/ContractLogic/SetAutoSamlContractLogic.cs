/*
 * Passes the contract's AutoSaml flag to SetAutoSaml on the action center reached through the
 * Empower action center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setAutoSaml: changes and stores the auto-SAML setting.
    /// </summary>
    public class SetAutoSamlContractLogic : EmpowerContractLogic<SetAutoSamlContract>
    {
        /// <summary>
        /// Both true and false are passed through unchanged.
        /// </summary>
        public SetAutoSamlContractLogic(SetAutoSamlContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetAutoSaml(contract.AutoSaml))
        {
        }
    }
}
