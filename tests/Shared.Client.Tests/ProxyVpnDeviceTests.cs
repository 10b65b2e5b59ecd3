/*
 * Runs a real ProxyVpnDevice against in-process GatewayServer instances built from a
 * ServerContext. Each test builds site configs, starts gateways, and serializes a VpnDeployment
 * from the same config. It then deploys that with a freshly issued PKCS#12 client certificate and
 * the context's CA. Results are observed in two ways: through OnSiteStatusChanged, whose handler
 * replaces the shared _sites snapshot, and through the native proxy handle, read by reflection,
 * which SdpProxyWrapper uses for route and DNS lookups. WaitFor polls these asynchronous effects
 * against a deadline. Dispose logs the device out and then stops every gateway the test started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Stubs.Server;
using Xunit;

namespace Shared.Client.Tests
{
    /// <summary>
    /// The VPN device with the native stand-ins against the stand-in gateways.
    /// </summary>
    public class ProxyVpnDeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own device and
        /// status snapshot.
        /// </summary>
        private readonly ProxyVpnDevice _device = new ProxyVpnDevice();
        /// <summary>
        /// Every gateway started through Start is recorded here, so Dispose can stop all of them
        /// even when an assertion fails midway.
        /// </summary>
        private readonly List<GatewayServer> _servers = new List<GatewayServer>();
        /// <summary>
        /// The latest snapshot delivered by the device; the event handler replaces it as a whole
        /// rather than merging into it.
        /// </summary>
        private Sites _sites = new Sites();

        public ProxyVpnDeviceTests()
        {
            // The IPv4 and IPv6 arguments are ignored here; the test that needs the tunnel address
            // reads the device's Ip4 property instead.
            _device.OnSiteStatusChanged += (sites, ip4, ip6) => _sites = sites;
        }

        public void Dispose()
        {
            _device.Logout();
            _servers.ForEach(server => server.Stop());
        }

        /// <summary>
        /// All gateways listen on loopback over tcp with equal weight 1, and each gets a fresh Guid
        /// id. The port is not set here; the connect-error test assigns it afterwards.
        /// </summary>
        internal static SiteConfig Site(string name, string[] routes, params string[] gateways)
        {
            return new SiteConfig
            {
                Name = name,
                Routes = routes.ToList(),
                Gateways = gateways.Select(g => new GatewayConfig { Id = Guid.NewGuid(), Name = g, Host = "127.0.0.1", Protocol = "tcp", Weight = 1 }).ToList()
            };
        }

        private GatewayServer Start(ServerContext context)
        {
            var server = GatewayServer.Start(context);
            _servers.Add(server);
            return server;
        }

        /// <summary>
        /// Issues a client certificate from the context's CA for a new 2048-bit RSA key. It joins
        /// the private key to the certificate and returns a base64 PKCS#12 blob exported without a
        /// password, which Deploy takes as its second argument.
        /// </summary>
        internal static string P12(ServerContext context)
        {
            using (var key = RSA.Create(2048))
            {
                var certificate = context.IssueClientCertificate("CN=alice", key.ExportSubjectPublicKeyInfoPem());
                return Convert.ToBase64String(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12));
            }
        }

        /// <summary>
        /// Mirrors each configured site into the deployment JSON, giving every site the same fixed
        /// tunnel addresses. Sites with entitlement-based routing get an empty route list, so their
        /// routes can only arrive from the gateway later, as the routes test relies on.
        /// </summary>
        private static string Deployment(ServerConfig config, List<string> dnsServers = null, List<string> searchDomains = null)
        {
            return Serializer.ToJson(new VpnDeployment
            {
                Sites = config.Sites.Select(s => new VpnSite
                {
                    Name = s.Name,
                    Ip4 = "10.99.0.2",
                    Ip6 = "fd99::2",
                    Routes = s.EntitlementBasedRouting ? new List<string>() : s.Routes,
                    ExcludedRoutes = s.ExcludedRoutes,
                    EntitlementBasedRouting = s.EntitlementBasedRouting,
                    Gateways = s.Gateways.Select(g => new VpnGateway { Id = g.Id.ToString(), Hostname = g.Host, Port = g.Port, Protocol = g.Protocol, Weight = g.Weight }).ToList()
                }).ToList(),
                DnsServers = dnsServers,
                SearchDomains = searchDomains
            });
        }

        /// <summary>
        /// Locks whichever snapshot the event last stored. An unknown site yields an empty
        /// SiteStatus, so a wait on a site not yet reported keeps polling instead of throwing.
        /// </summary>
        private SiteStatus Status(string site)
        {
            lock (_sites)
            {
                return _sites.Statuses.TryGetValue(site, out var status) ? status : new SiteStatus();
            }
        }

        /// <summary>
        /// The condition is checked before the deadline, so a condition that already holds returns
        /// at once. Otherwise it is checked every 50 ms until it holds or the time passes, and then
        /// the test fails with "timed out".
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Reads the private _proxyPtr field so tests can query the native routing and DNS tables
        /// through SdpProxyWrapper.
        /// </summary>
        internal static IntPtr ProxyOf(ProxyVpnDevice device) => (IntPtr)typeof(ProxyVpnDevice).GetField("_proxyPtr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);

        private IntPtr Proxy => ProxyOf(_device);

        /// <summary>
        /// Counts the connections the gateway holds under a gateway name; a name that never
        /// connected counts as zero.
        /// </summary>
        private static int Tunnels(GatewayServer server, string gateway) => server.Connections.TryGetValue(gateway, out var c) ? c.Count : 0;

        [Fact]
        public void Deploy_TwoSites_ReachUpWithRoutesAndDns_AndLogoutClosesTunnels()
        {
            var a = Site("A", new[] { "10.10.0.0/16" }, "gw-a");
            // Cuts a /24 hole out of A's /16; the lookup into that hole is expected to return null
            // below.
            a.ExcludedRoutes.Add("10.10.99.0/24");
            var context = new ServerContext(new ServerConfig { Host = "127.0.0.1", Sites = { a, Site("B", new[] { "10.20.0.0/16", "fd00:20::/32" }, "gw-b") } });
            var server = Start(context);
            // A deployment without its JSON is refused, and its certificate is not logged.
            var log = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(log);
            try
            {
                _device.Deploy(null, "p12-secret", context.CaPem);
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("Got bad deployment", log.ToString());
            Assert.DoesNotContain("p12-secret", log.ToString());

            // Deploys one DNS server per address family and three search domains. The domain with
            // an embedded address is what makes the second lookup below resolve through that
            // address rather than through the first DNS server.
            _device.Deploy(Deployment(context.Config, new List<string> { "10.10.0.53", "fd00::53" },
                    new List<string> { "corp.example", "dns.server.10.1.2.3.lab.example", "dns.server.lab" }),
                P12(context), context.CaPem);

            // Lookups are made only after both sites report Up.
            WaitFor(() => Status("A").Status == "Up" && Status("B").Status == "Up");
            // A site's Ip is the gateway host it reached, while Ip4 is the tunnel address taken
            // from the deployment.
            Assert.Equal("127.0.0.1", Status("A").Ip);
            Assert.Equal("10.99.0.2", _device.Ip4);
            Assert.Equal("A", SdpProxyWrapper.RouteLookup(Proxy, "10.10.1.1"));
            Assert.Null(SdpProxyWrapper.RouteLookup(Proxy, "10.10.99.1"));
            // IPv6 routes are matched like IPv4 ones; an address outside every site's routes gets
            // no site.
            Assert.Equal("B", SdpProxyWrapper.RouteLookup(Proxy, "fd00:20::1"));
            Assert.Null(SdpProxyWrapper.RouteLookup(Proxy, "192.168.1.1"));
            Assert.Equal("10.10.0.53", SdpProxyWrapper.DnsServerFor(Proxy, "host.corp.example"));
            Assert.Equal("10.1.2.3", SdpProxyWrapper.DnsServerFor(Proxy, "db.lab.example"));
            Assert.Null(SdpProxyWrapper.DnsServerFor(Proxy, "example.org"));

            // Logout clears the statuses before it returns, which is asserted at once. The gateway
            // only sees its tunnels close later, hence the wait.
            _device.Logout();
            Assert.Empty(_sites.Statuses);
            WaitFor(() => Tunnels(server, "gw-a") + Tunnels(server, "gw-b") == 0);
        }

        [Fact]
        public void RoutesMessage_AddsRouteableIPv4AndIPv6Routes_Compressed()
        {
            // The list mixes two routable prefixes with loopback, link-local and multicast ranges
            // for both families, which must not become routes. It also adds twenty /24s to
            // lengthen the routes message.
            var routes = new[] { "10.30.0.0/16", "fd00:30::/32", "127.0.0.0/8", "169.254.0.0/16", "224.0.0.0/4", "ff00::/8", "fe80::/10" }
                .Concat(Enumerable.Range(0, 20).Select(i => $"10.31.{i}.0/24")).ToArray();
            var site = Site("E", routes, "gw-e");
            // With entitlement-based routing the deployment carries no routes, so every route
            // found below came from the gateway's routes message.
            site.EntitlementBasedRouting = true;
            var context = new ServerContext(new ServerConfig { Host = "127.0.0.1", Sites = { site } });
            Start(context);

            _device.Deploy(Deployment(context.Config), P12(context), context.CaPem);

            // Waits until the last generated /24 resolves before checking the other entries.
            WaitFor(() => SdpProxyWrapper.RouteLookup(Proxy, "10.31.19.1") != null);
            Assert.Equal("E", SdpProxyWrapper.RouteLookup(Proxy, "10.30.1.1"));
            Assert.Equal("E", SdpProxyWrapper.RouteLookup(Proxy, "fd00:30::1"));
            // Each of these addresses falls inside a reserved range from the site's list, yet none
            // is routed.
            foreach (var address in new[] { "127.0.0.1", "169.254.1.1", "224.0.0.1", "ff02::1", "fe80::1" })
            {
                Assert.Null(SdpProxyWrapper.RouteLookup(Proxy, address));
            }
        }

        [Fact]
        public void LargeJsonRpcMessages_TravelInFragmentsBothWays()
        {
            var context = new ServerContext(new ServerConfig { Host = "127.0.0.1", Sites = { Site("A", new string[0], "gw-a") } });
            var server = Start(context);
            var received = new List<JToken>();
            // The handler runs on device threads, so the list is locked both when adding and when
            // counting.
            _device.OnControlChannelMessageReceived += (site, message) => { lock (received) received.Add((JToken)message); };
            _device.Deploy(Deployment(context.Config), P12(context), context.CaPem);
            WaitFor(() => Status("A").Status == "Up");
            // Random hex compresses to about half: well above one 64 KiB packet either way.
            var data = Convert.ToHexString(RandomNumberGenerator.GetBytes(200000));

            // The gateway's single gw-a connection pushes a large notification to the client,
            // while the client sends a login request of the same size the other way.
            server.Connections["gw-a"].Keys.Single().SendJson(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "big", ["params"] = data }.ToJsonString());
            _device.SendToServer(new VpnDriverControlChannelMessageContract
            {
                SiteId = "A",
                Message = new JObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "login", ["params"] = new JObject { ["claimsToken"] = data, ["entitlementToken"] = "e" } }
            });

            // Exactly two messages are expected: the large notification and the reply to request
            // id 7.
            WaitFor(() => { lock (received) return received.Count == 2; });
            Assert.Equal(data, (string)received.Single(m => (string)m["method"] == "big")["params"]);
            // The gateway read the whole request: it found the claims token invalid (error 3).
            Assert.Equal(3, (int)received.Single(m => (int?)m["id"] == 7)["error"]["code"]);
        }

        [Fact]
        public void AppHealth_UnhealthyGateway_SwitchesToHealthierGateway()
        {
            var context = new ServerContext(new ServerConfig { Host = "127.0.0.1", Sites = { Site("C", new string[0], "gw-c1", "gw-c2") } });
            var server = Start(context);
            _device.Deploy(Deployment(context.Config), P12(context), context.CaPem);
            WaitFor(() => Status("C").Status == "Up");
            // The two gateways have equal weight, so which one was chosen is not fixed; the test
            // finds the one holding the tunnel.
            var current = Tunnels(server, "gw-c1") == 1 ? "gw-c1" : "gw-c2";
            var other = current == "gw-c1" ? "gw-c2" : "gw-c1";

            // After this report the tunnel stays where it is. The half-second pause gives the
            // device time to move it if it were going to.
            server.SendAppHealth(current, 5, 0);
            Thread.Sleep(500);
            Assert.Equal(1, Tunnels(server, current));

            // This report differs from the first only in its last value, and it makes the device
            // move its tunnel to the other gateway.
            server.SendAppHealth(current, 5, 2);
            WaitFor(() => Tunnels(server, other) == 1 && Tunnels(server, current) == 0);
            WaitFor(() => Status("C").Status == "Up");
        }

        [Fact]
        public void TunnelClosedByGateway_ReconnectsAndLogsInAgain_WithoutPassingOnTheReply()
        {
            var site = Site("A", new string[0], "gw-a");
            // The site carries one app, and each successful login is followed by an app-update
            // message, which the counts below rely on.
            site.Apps = new JsonObject { ["app1"] = new JsonObject { ["name"] = "Wiki", ["url"] = "http://10.10.0.5/" } };
            var user = new UserConfig { Name = "alice" };
            var context = new ServerContext(new ServerConfig { Host = "127.0.0.1", Sites = { site } });
            var server = Start(context);
            _device.Deploy(Deployment(context.Config), P12(context), context.CaPem);
            WaitFor(() => Status("A").Status == "Up");
            // A text channel for site A and gateway gw-a, carried over the device's control
            // channel.
            var channel = new VpnTextMessageCommunicationFactory(_device).Create("A", "gw-a", null);
            var received = new List<JObject>();
            channel.OnMessageReceived += message => { lock (received) received.Add(JObject.Parse(message)); };
            channel.Send(new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "login",
                ["params"] = new JObject { ["claimsToken"] = context.CreateClaimsToken(user, new string[0]), ["entitlementToken"] = context.CreateEntitlementToken(user, site) }
            }.ToString());
            // Two messages are expected: the login reply with id 1 and the first app-update.
            WaitFor(() => { lock (received) return received.Count == 2; });
            Assert.True((bool)received.Single(m => (int?)m["id"] == 1)["result"]);

            // Closing the only gw-a connection from the gateway side triggers the device's
            // reconnect.
            server.Connections["gw-a"].Keys.Single().Close();

            // Signed in again with the cached tokens: the apps come again, the login reply is not passed on.
            WaitFor(() => { lock (received) return received.Count(m => (string)m["method"] == "app-update") == 2; });
            // The pause leaves time for a second login reply to arrive if it were passed on. A
            // count of three means only the second app-update was added.
            Thread.Sleep(300);
            Assert.Equal(3, received.Count);
            Assert.Equal("Up", Status("A").Status);
        }

        [Fact]
        public void ConnectErrors_CertificateErrorIsPermanent_OthersAreRetried()
        {
            // Binding to port 0 yields a free port; releasing it means the first connection
            // attempts are refused until the gateway starts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var site = Site("A", new string[0], "gw-a");
            site.Gateways[0].Port = port;
            var context = new ServerContext(new ServerConfig { Host = "127.0.0.1", Sites = { site } });
            // This context exists only to supply a CA that did not issue the gateway's
            // certificate.
            var otherCa = new ServerContext(new ServerConfig());
            var untrusting = new ProxyVpnDevice();
            var untrustingStatuses = new Sites();
            int untrustingEvents = 0;
            untrusting.OnSiteStatusChanged += (sites, ip4, ip6) => { untrustingStatuses = sites; untrustingEvents++; };

            // Deploy runs on another task because it does not return while sites are still
            // connecting. Starting the gateway after the connect error shows that the retry
            // succeeds.
            Task.Run(() => _device.Deploy(Deployment(context.Config), P12(context), context.CaPem));
            WaitFor(() => Status("A").ErrorCode == (uint)SslErrorCode.ERR_CONNECT_ERROR);
            Start(context);
            WaitFor(() => Status("A").Status == "Up");

            var deployed = Task.Run(() => untrusting.Deploy(Deployment(context.Config), P12(context), otherCa.CaPem));
            WaitFor(() => untrustingEvents > 0);
            // Three seconds without a second status event show that the CA error is not retried.
            Thread.Sleep(3000);
            Assert.Equal(1, untrustingEvents);
            Assert.Equal((uint)SslErrorCode.ERR_CONNECT_CA_CERT_ERROR, untrustingStatuses.Statuses["A"].ErrorCode);
            // With every site given up, the deployment returns.
            Assert.True(deployed.IsCompleted);
            untrusting.Logout();
        }
    }
}
