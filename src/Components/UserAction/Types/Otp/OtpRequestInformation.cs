namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// The answer to an OTP remedy. ToString never shows the code, PIN or password.
    /// </summary>
    public class OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; set; }

        public string Otp { get; set; }

        public string Fido2Pin { get; set; }

        /// <summary>
        /// RADIUS state of an ongoing challenge.
        /// </summary>
        public string State { get; set; }

        public bool Push { get; set; }

        public bool FIDO2 { get; set; }

        public bool SendPassword { get; set; }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}, RadiusState: {State}";
        }
    }
}
