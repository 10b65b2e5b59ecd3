namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// JSON body of a 412 at sign-in: the device must be on-boarded (with a second factor when OtpRequired).
    /// </summary>
    public class OnBoardingRestErrorContract
    {
        public bool OtpRequired { get; set; }

        public string OtpMessage { get; set; }

        public string Username { get; set; }

        public string Message { get; set; }
    }
}
