/*
 * System information action that carries the OTP seed as secret, barcode and otp-auth URL
 * alongside its message. All values are fixed at construction.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action to display the one-time password seed.
    /// </summary>
    public class OtpSeedInformationAction : SystemInformationAction
    {
        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl) : base(
            message)
        {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }

        public string Secret { get; }
        public string Barcode { get; }
        public string OtpAuthUrl { get; }
    }
}
