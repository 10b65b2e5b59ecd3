namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// A TOTP enrolment (secret, barcode, otpauth URL) and how long the controller waits for the answer (s).
    /// </summary>
    public class OtpSeedWithTimeout : IOtpSeed
    {
        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string OtpAuthUrl { get; set; }

        public int Timeout { get; set; }
    }
}
