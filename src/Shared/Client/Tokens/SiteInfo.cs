using System;
using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A site as its entitlement token describes it.
    /// </summary>
    public class SiteInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string ShortName { get; set; }

        public string Description { get; set; }

        public int ApiVersion { get; set; }

        public List<GatewayInfo> Gateways { get; set; } = new List<GatewayInfo>();

        public List<string> Routes { get; set; } = new List<string>();

        public List<string> ExcludedRoutes { get; set; } = new List<string>();

        public bool EntitlementBasedRouting { get; set; }

        /// <summary>
        /// The client's IPv4 address inside the site; null when it has none.
        /// </summary>
        public string Ip4 { get; set; }

        /// <summary>
        /// The client's IPv6 address inside the site; null when it has none.
        /// </summary>
        public string Ip6 { get; set; }
    }
}
