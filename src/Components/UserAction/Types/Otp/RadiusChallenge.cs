namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// A RADIUS challenge: the answer goes back with State.
    /// </summary>
    public class RadiusChallenge : IOtpSeed
    {
        public string State { get; set; }

        public string Message { get; set; }
    }
}
