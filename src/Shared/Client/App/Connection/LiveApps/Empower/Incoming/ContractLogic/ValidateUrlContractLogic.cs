using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// validateUrl: reads the profile the URL describes without adding it; the profile is the result, and a URL
    /// that is not a profile gives its error.
    /// </summary>
    public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public ValidateUrlContractLogic(UrlContract contract) : base(contract)
        {
        }

        public override object Process(EmpowerIncomingContractLogic incoming)
        {
            return incoming.ActionCenter.ActionCenter.SetupLogic.ParseProfileUrl(Contract.Url);
        }
    }
}
