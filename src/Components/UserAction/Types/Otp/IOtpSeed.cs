namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// The start of a second-factor exchange the controller hands out (TOTP seed, push, FIDO2, RADIUS challenge).
    /// </summary>
    public interface IOtpSeed
    {
    }
}
