using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// On-boarding this device needs a one-time password from the user.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }

        public string Username { get; set; }
    }
}
