using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// What one sign-in works with, and the notices it gathers for the user before the session starts.
    /// </summary>
    public class LoginData
    {
        public ControllerUrl ControllerUrl { get; set; }

        public IdentityProvider IdentityProvider { get; set; }

        public IOtpSeed OnBoardingOtpSeed { get; set; }

        public List<IConsumable> Consumables { get; } = new List<IConsumable>();
    }
}
