using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// setMimeUrl and setProvidedUrl: adds the profile the URL describes and selects it.
    /// </summary>
    public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public SetMimeUrlContractLogic(UrlContract contract)
            : base(contract, logic => logic.ActionCenter.ActionCenter.SetupLogic.AddProfile(contract.Url))
        {
        }
    }
}
