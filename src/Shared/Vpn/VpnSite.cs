using System.Collections.Generic;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// One site of a deployment. Ip4/Ip6 are the client's addresses inside the site (null if none);
    /// routes are CIDR strings "address/prefix".
    /// </summary>
    public class VpnSite
    {
        public string Name { get; set; }

        public string Ip4 { get; set; }

        public string Ip6 { get; set; }

        public List<string> Routes { get; set; } = new List<string>();

        public List<string> ExcludedRoutes { get; set; } = new List<string>();

        public List<VpnGateway> Gateways { get; set; } = new List<VpnGateway>();

        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        public bool EntitlementBasedRouting { get; set; }
    }
}
