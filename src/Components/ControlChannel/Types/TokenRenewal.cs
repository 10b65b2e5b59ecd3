namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway's notice that a token expires in TimeLeft seconds.
    /// </summary>
    public class TokenRenewal
    {
        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }

        public int TimeLeft { get; }
    }
}
