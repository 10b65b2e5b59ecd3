namespace Shared.Client.Tokens
{
    /// <summary>
    /// The claims token the controller issues at sign-in: the raw JWT sent back to the controller and the
    /// gateways, and what the client reads from it.
    /// </summary>
    public class ClaimsToken
    {
        public ClaimsToken(string token, ClaimsTokenInfo info)
        {
            Token = token;
            Info = info;
        }

        public string Token { get; }

        public ClaimsTokenInfo Info { get; }
    }
}
