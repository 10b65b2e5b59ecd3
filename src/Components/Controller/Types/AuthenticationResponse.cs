using System.Collections.Generic;
using Newtonsoft.Json;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The controller's answer to a sign-in or an on-boarding.
    /// </summary>
    public class AuthenticationResponse
    {
        /// <summary>
        /// Read from the raw token by the fetcher.
        /// </summary>
        [JsonIgnore]
        public ClaimsToken ClaimsToken { get; set; }

        public string OnBoardingCookie { get; set; }

        public PasswordWarning PasswordWarning { get; set; }

        public List<string> OnDemandClaims { get; set; } = new List<string>();

        /// <summary>
        /// Device script name → SHA-256 (hex) of its content.
        /// </summary>
        public Dictionary<string, string> DeviceScriptChecksums { get; set; } = new Dictionary<string, string>();

        public bool FipsEnabled { get; set; }

        public int InactivityTimeoutMinutes { get; set; }

        public List<string> DnsServers { get; set; } = new List<string>();

        public List<string> DnsSearchDomains { get; set; } = new List<string>();

        public bool BlockLocalDnsRequests { get; set; }
    }
}
