// Stand-in for the native SDP local-proxy library (sdp_proxy_* functions). It keeps the gateways,
// routes, excluded routes, DNS servers, search domains and DNS rewriting it is given, reads each
// registered tunnel and hands every control packet (first byte 250) to the control callback, calls
// the close callback when a tunnel ends on its own, and runs until stopped. It does not proxy
// traffic and serves no PAC script; RouteLookup and DnsServerFor answer what it would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Debug;
using Shared.Openssl;

namespace Shared.Proxy
{
    public static class SdpProxyWrapper
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCloseCallback(long id, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyLogCallback(string message, int level);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyErrorCallback(string message, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyPacCallback(string pacUrl);

        private class Gateway
        {
            public string Name;
            public IntPtr Tunnel;
            public VpnCtrlCallback CtrlCb;
            public IntPtr CtrlParam;
            public VpnCloseCallback CloseCb;
            public IntPtr CloseParam;
        }

        private class Route
        {
            public IPNetwork Network;
            public long GatewayId;
            public bool Excluded;
        }

        private class Proxy
        {
            public readonly Dictionary<long, Gateway> Gateways = new Dictionary<long, Gateway>();
            public readonly List<Route> Routes = new List<Route>();
            public readonly List<string> DnsServers = new List<string>();
            public readonly List<string> SearchDomains = new List<string>();
            public readonly Dictionary<string, string> DomainServers = new Dictionary<string, string>();
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
            public ProxyLogCallback LogCb;
            public int Threshold = (int)LogLevel.Fatal;
        }

        private static readonly Dictionary<long, Proxy> Proxies = new Dictionary<long, Proxy>();
        private static long _lastId;

        private static Proxy Get(IntPtr p)
        {
            lock (Proxies)
            {
                return Proxies[(long)p];
            }
        }

        private static void Write(Proxy proxy, LogLevel level, string message)
        {
            if ((int)level >= proxy.Threshold)
            {
                proxy.LogCb?.Invoke(message, (int)level);
            }
        }

        public static IntPtr sdp_proxy_new()
        {
            lock (Proxies)
            {
                long id = ++_lastId;
                Proxies[id] = new Proxy();
                return (IntPtr)id;
            }
        }

        public static void sdp_proxy_set_listen_host(IntPtr p, string host) { }

        public static void sdp_proxy_set_pac_listen_host(IntPtr p, string host) { }

        public static void sdp_proxy_set_listen_port_range(IntPtr p, ushort firstPort, sbyte count) { }

        public static void sdp_proxy_set_pac_listen_port_range(IntPtr p, ushort firstPort, sbyte count) { }

        public static void sdp_proxy_set_errorcallback(IntPtr p, ProxyErrorCallback cb, IntPtr param) { }

        public static void sdp_proxy_set_paccallback(IntPtr p, ProxyPacCallback cb) { }

        public static void sdp_proxy_set_current_pac_script(IntPtr p, string pacScript) { }

        public static void sdp_proxy_set_default_proxy(IntPtr p, string hostColonPort) { }

        public static void sdp_proxy_set_logcallback(IntPtr p, ProxyLogCallback cb, int level)
        {
            var proxy = Get(p);
            proxy.LogCb = cb;
            proxy.Threshold = level;
        }

        public static int sdp_proxy_run(IntPtr p)
        {
            Get(p).Stopped.Wait();
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr p)
        {
            sdp_proxy_reset(p);
            Get(p).Stopped.Set();
        }

        public static void sdp_proxy_free(IntPtr p)
        {
            lock (Proxies)
            {
                Proxies.Remove((long)p);
            }
        }

        /// <summary>
        /// Drops every gateway (closing its tunnel), route and DNS setting.
        /// </summary>
        public static void sdp_proxy_reset(IntPtr p)
        {
            var proxy = Get(p);
            List<Gateway> dropped;
            lock (proxy)
            {
                dropped = proxy.Gateways.Values.ToList();
                proxy.Gateways.Clear();
                proxy.Routes.Clear();
                proxy.DnsServers.Clear();
                proxy.SearchDomains.Clear();
                proxy.DomainServers.Clear();
            }
            dropped.ForEach(gateway => OpenSslWrapper.shim_disconnect(gateway.Tunnel));
        }

        /// <summary>
        /// Registers a connected tunnel and starts reading it; returns the gateway id.
        /// </summary>
        public static long sdp_proxy_add_gateway(IntPtr p, string name, string ip4, string ip6, IntPtr tunnelCtx,
            VpnCtrlCallback ctrlCb, IntPtr ctrlParam, VpnCloseCallback closeCb, IntPtr closeParam)
        {
            var proxy = Get(p);
            var gateway = new Gateway { Name = name, Tunnel = tunnelCtx, CtrlCb = ctrlCb, CtrlParam = ctrlParam, CloseCb = closeCb, CloseParam = closeParam };
            long id;
            lock (Proxies)
            {
                id = ++_lastId;
            }
            lock (proxy)
            {
                proxy.Gateways[id] = gateway;
            }
            Write(proxy, LogLevel.Info, $"Gateway {id} added for '{name}' ({ip4}, {ip6})");
            new Thread(() => ReadTunnel(proxy, id, gateway)) { IsBackground = true }.Start();
            return id;
        }

        private static void ReadTunnel(Proxy proxy, long id, Gateway gateway)
        {
            var stream = OpenSslWrapper.GetStream(gateway.Tunnel);
            try
            {
                while (stream != null)
                {
                    var header = new byte[4];
                    stream.ReadExactly(header, 0, 4);
                    var packet = new byte[4 + header[2] * 256 + header[3]];
                    header.CopyTo(packet, 0);
                    stream.ReadExactly(packet, 4, packet.Length - 4);
                    lock (proxy)
                    {
                        if (!proxy.Gateways.ContainsKey(id))
                        {
                            return;
                        }
                    }
                    if (packet[0] == 250)
                    {
                        var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
                        try
                        {
                            gateway.CtrlCb(id, pinned.AddrOfPinnedObject(), packet.Length, gateway.CtrlParam);
                        }
                        finally
                        {
                            pinned.Free();
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            bool registered;
            lock (proxy)
            {
                registered = proxy.Gateways.Remove(id);
                proxy.Routes.RemoveAll(route => route.GatewayId == id);
            }
            if (registered)
            {
                Write(proxy, LogLevel.Info, $"Tunnel of gateway {id} ('{gateway.Name}') closed");
                gateway.CloseCb(id, gateway.CloseParam);
            }
        }

        /// <summary>
        /// Unregisters a gateway and its routes and stops reading its tunnel, which stays open.
        /// </summary>
        public static void sdp_proxy_del_gateway(IntPtr p, long gatewayId)
        {
            var proxy = Get(p);
            lock (proxy)
            {
                proxy.Gateways.Remove(gatewayId);
                proxy.Routes.RemoveAll(route => route.GatewayId == gatewayId);
            }
        }

        public static void sdp_proxy_add_route(IntPtr p, string address, string prefixLen, long gatewayId)
        {
            AddRoute(Get(p), address, prefixLen, gatewayId, false);
        }

        public static void sdp_proxy_add_excluded_route(IntPtr p, string address, string prefixLen, long gatewayId)
        {
            AddRoute(Get(p), address, prefixLen, gatewayId, true);
        }

        private static void AddRoute(Proxy proxy, string address, string prefixLen, long gatewayId, bool excluded)
        {
            lock (proxy)
            {
                if (proxy.Gateways.ContainsKey(gatewayId))
                {
                    proxy.Routes.Add(new Route { Network = ToNetwork(address, prefixLen), GatewayId = gatewayId, Excluded = excluded });
                }
            }
        }

        /// <summary>
        /// The network of address/prefixLen, host bits cleared.
        /// </summary>
        private static IPNetwork ToNetwork(string address, string prefixLen)
        {
            var bytes = IPAddress.Parse(address).GetAddressBytes();
            int prefix = int.Parse(prefixLen);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] &= (byte)(0xff << 8 - Math.Clamp(prefix - i * 8, 0, 8));
            }
            return new IPNetwork(new IPAddress(bytes), prefix);
        }

        public static void sdp_proxy_del_route(IntPtr p, string address, string prefixLen, long gatewayId)
        {
            var proxy = Get(p);
            var network = ToNetwork(address, prefixLen);
            lock (proxy)
            {
                proxy.Routes.RemoveAll(route => !route.Excluded && route.GatewayId == gatewayId && route.Network.Equals(network));
            }
        }

        public static void sdp_proxy_add_dns_server(IntPtr p, string ipv4)
        {
            var proxy = Get(p);
            lock (proxy)
            {
                proxy.DnsServers.Add(ipv4);
            }
        }

        public static void sdp_proxy_add_dns_search_domain(IntPtr p, string domain)
        {
            var proxy = Get(p);
            lock (proxy)
            {
                proxy.SearchDomains.Add(domain);
            }
        }

        /// <summary>
        /// Takes the raw lists; each "dns.server.a.b.c.d.domain" entry sends queries for domain to
        /// a.b.c.d.
        /// </summary>
        public static void sdp_proxy_setup_dns_rewriter(IntPtr p, string dnsServersCsv, string searchDomainsCsv)
        {
            var proxy = Get(p);
            lock (proxy)
            {
                foreach (var entry in searchDomainsCsv.Split(',').Where(entry => entry.StartsWith("dns.server.")))
                {
                    var parts = entry.Substring("dns.server.".Length).Split('.');
                    if (parts.Length > 4 && IPAddress.TryParse(string.Join(".", parts.Take(4)), out _))
                    {
                        proxy.DomainServers[string.Join(".", parts.Skip(4))] = string.Join(".", parts.Take(4));
                    }
                }
            }
        }

        /// <summary>
        /// Name of the gateway that carries traffic to address: the longest matching route wins and
        /// an excluded one sends it elsewhere (null).
        /// </summary>
        public static string RouteLookup(IntPtr p, string address)
        {
            var proxy = Get(p);
            var ip = IPAddress.Parse(address);
            lock (proxy)
            {
                var route = proxy.Routes.Where(r => r.Network.Contains(ip)).OrderByDescending(r => r.Network.PrefixLength).FirstOrDefault();
                return route == null || route.Excluded ? null : proxy.Gateways[route.GatewayId].Name;
            }
        }

        /// <summary>
        /// DNS server that resolves name through the tunnels: a rewritten domain's own server, the
        /// first DNS server for the other search domains, null for local resolution.
        /// </summary>
        public static string DnsServerFor(IntPtr p, string name)
        {
            var proxy = Get(p);
            lock (proxy)
            {
                var domain = proxy.SearchDomains.FirstOrDefault(d => name == d || name.EndsWith("." + d));
                if (domain == null || proxy.DnsServers.Count == 0)
                {
                    return null;
                }
                return proxy.DomainServers.TryGetValue(domain, out var server) ? server : proxy.DnsServers[0];
            }
        }
    }
}
