/*
 * Holds the DNS server list, the search domains and a block flag with value equality. Two
 * instances are equal when both lists match entry by entry in order, or both are null, and the
 * flags match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public struct DnsSettings : IEquatable<DnsSettings>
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

        /// <summary>
        /// Equal when both lists hold the same entries in the same order and the flag is the same.
        /// </summary>
        public bool Equals(DnsSettings other)
        {
            return SameList(DnsServers, other.DnsServers) && SameList(DnsSearchDomains, other.DnsSearchDomains) &&
                   BlockLocalDnsRequests == other.BlockLocalDnsRequests;
        }

        public override bool Equals(object obj)
        {
            return obj is DnsSettings other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes only the list counts, using -1 for null, and the flag. Equal instances always
            // have equal counts, so this stays consistent with Equals.
            return HashCode.Combine(DnsServers?.Count ?? -1, DnsSearchDomains?.Count ?? -1, BlockLocalDnsRequests);
        }

        private static bool SameList(List<string> a, List<string> b)
        {
            // A null list equals only another null list. Otherwise the two lists are compared
            // element by element, in order.
            return a == null || b == null ? a == b : a.SequenceEqual(b);
        }
    }
}
