/*
 * A FIDO2 second factor; ApplySeed copies PinRequired to the action's FIDO2PinRequired.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class FIDO2Otp : OtpSeedWithTimeout
    {
        public bool PinRequired { get; set; }
    }
}
