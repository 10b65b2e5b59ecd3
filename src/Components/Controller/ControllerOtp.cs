/*
 * Picks the OTP failure message: InternalError unless the input was invalid, otherwise
 * AdditionalAuthenticationFailed for push or FIDO2 and InvalidOtp for the rest.
 */
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isGlobal)
        {
            string displayMessage = DisplayMessages.InvalidOtp;
            if (!isGlobal)
            {
                displayMessage = DisplayMessages.InternalError;
            }
            else if (isPush || isFIDO2)
            {
                displayMessage = DisplayMessages.AdditionalAuthenticationFailed;
            }

            return displayMessage;
        }
    }
}
