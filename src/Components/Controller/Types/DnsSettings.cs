using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A struct, yet both lists are shared by reference, so copies see the same list contents.
    /// </summary>
    public struct DnsSettings
    {
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool BlockLocalDnsRequests { get; }

        public DnsSettings(List<string> servers, List<string> searchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = servers;
            DnsSearchDomains = searchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }
    }
}
