using System;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility
{
    public static class Url
    {
        public static class DNSLookup
        {
            /// <summary>
            /// Resolves a host name within timeout seconds; throws SocketException when it fails,
            /// times out or finds no address.
            /// </summary>
            public static IPHostEntry Resolve(string host, int timeout, out IPHostEntry entry)
            {
                var lookup = Dns.GetHostEntryAsync(host);
                if (!lookup.Wait(TimeSpan.FromSeconds(timeout)))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                entry = lookup.Result;
                if (entry.AddressList.Length == 0)
                {
                    throw new SocketException((int)SocketError.HostNotFound);
                }
                return entry;
            }
        }
    }
}
