using System;
using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The payload of a claims token. ToString never shows the raw token.
    /// </summary>
    public class ClaimsTokenInfo
    {
        public string TokenId { get; set; }

        public string Username { get; set; }

        public string DistinguishedName { get; set; }

        public DateTime Expires { get; set; }

        /// <summary>
        /// Claim suffixes earned by remedies (OTP, password, reason).
        /// </summary>
        public List<string> Claims { get; set; } = new List<string>();

        public override string ToString()
        {
            return $"Id: {TokenId}, User: {Username}, DN: {DistinguishedName}, Expires: {Expires:u}, Claims: {string.Join(", ", Claims)}";
        }
    }
}
