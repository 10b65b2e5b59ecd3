using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Grouped actions related to the on-boarding action
    ///
    /// feature present on C# Client 25+
    /// </summary>
    public abstract class OnboardingLoginAction : LoginAction
    {
        /// <summary>
        /// Onboarding needs live user input, so no stored-configuration response is possible.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
        }
    }
}
