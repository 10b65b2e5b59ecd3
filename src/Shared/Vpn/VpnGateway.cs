using System;
using Newtonsoft.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// A gateway of a site. The ignored members are runtime state the site keeps while choosing
    /// among its gateways; they are not part of the deployment.
    /// </summary>
    public class VpnGateway
    {
        public string Id { get; set; }

        public string Hostname { get; set; }

        public int Port { get; set; }

        /// <summary>"dtls", otherwise TLS.</summary>
        public string Protocol { get; set; }

        public int Weight { get; set; } = 1;

        [JsonIgnore]
        public DateTime DeadAt { get; set; } = DateTime.MinValue;

        [JsonIgnore]
        public uint AppsTotal { get; set; }

        [JsonIgnore]
        public uint AppsUnhealthy { get; set; }

        [JsonIgnore]
        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
    }
}
