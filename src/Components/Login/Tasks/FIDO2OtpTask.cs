using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Waits in the background for the controller to accept a FIDO2 authentication, like a push.
    /// </summary>
    public class FIDO2OtpTask : PushOtpTask
    {
        public FIDO2OtpTask(IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider,
            OtpRequestInformation info) : base(remedyActionHandler, identityProvider, info)
        {
        }
    }
}
