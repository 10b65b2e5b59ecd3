using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Claims the device makes about itself (on-demand claims, device script checksums); not signed.
    /// </summary>
    public class UntrustedClaimsToken
    {
        public UntrustedClaimsToken(Dictionary<string, string> claims)
        {
            Claims = claims;
        }

        public Dictionary<string, string> Claims { get; }
    }
}
