using System.Collections.Generic;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// The sites to connect and the DNS settings that go with them, as JSON handed to
    /// <see cref="IVpnDevice.Deploy"/>. Two deployments are equal when their JSON is.
    /// </summary>
    public class VpnDeployment
    {
        public List<VpnSite> Sites { get; set; } = new List<VpnSite>();

        public List<string> DnsServers { get; set; } = new List<string>();

        public List<string> SearchDomains { get; set; } = new List<string>();

        public override bool Equals(object obj)
        {
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
