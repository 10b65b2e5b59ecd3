namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// Approval on the user's phone; with SendPassword the password goes in place of a code.
    /// </summary>
    public class PushOtp : OtpSeedWithTimeout
    {
        public bool SendPassword { get; set; }
    }
}
