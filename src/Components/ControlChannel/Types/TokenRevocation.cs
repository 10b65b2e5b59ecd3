namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway's notice that a token was revoked and stops being accepted in TimeLeft seconds.
    /// </summary>
    public class TokenRevocation
    {
        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }

        public string Reason { get; }

        public int TimeLeft { get; }
    }
}
