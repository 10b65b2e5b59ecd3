using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// One sign-in to a controller: InitializeController, then Login (and LoginWithOnBoardingOtp when the device
    /// must be on-boarded).
    /// </summary>
    public interface IControllerLoginApi
    {
        bool IsControllerInitialized();

        void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            out IdentityProvider identityProvider, out string newCertificate);

        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled);

        IOtpSeed InitializeOnBoardingOtpSeed();

        void CleanUp();
    }
}
