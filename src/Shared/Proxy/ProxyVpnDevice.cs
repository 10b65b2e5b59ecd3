/*
 * Connects VPN deployments to a native HTTP proxy library and keeps that proxy's gateways, routes
 * and DNS settings in step with the deployed sites. The constructor creates and configures the
 * native proxy instance, clears a leftover OS PAC URL that points at its own PAC port, and starts
 * a background thread that runs the proxy loop. Deploy parses a deployment and calls Redeploy,
 * which builds a VpnProxySite per site; ReconnectSite starts one ConnectSite thread per site, and
 * each thread registers its tunnel as a gateway with its routes. Native callbacks come back
 * through static delegates whose param is a GCHandle to a site or to this device, and a closed
 * gateway is reconnected unless a redeploy is running. Logout restores the saved OS proxy settings
 * and unregisters sites; shared state is guarded by locks on _sites, _vpnProxySites and
 * _redeployLock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Status table keyed by site name that is passed to OnSiteStatusChanged; the object is
        /// also the lock for every status update.
        /// </summary>
        private readonly Client.Logic.Components.Sites.Types.Sites _sites = new Client.Logic.Components.Sites.Types.Sites();

        /// <summary>
        /// Holds only sites that have connected and been registered with the native proxy, keyed by
        /// site name. ConnectSite is the only place that adds entries, and the dictionary is its
        /// own lock.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites =
            new Dictionary<string, VpnProxySite>();

        /// <summary>
        /// Guards reads and writes of _redeploying, which Deploy, Restart and the close callback
        /// consult.
        /// </summary>
        private readonly object _redeployLock = new object();

        /// <summary>
        /// Native proxy instance created in the constructor and passed to every SdpProxyWrapper
        /// call.
        /// </summary>
        private readonly IntPtr _proxyPtr;
        private readonly Thread _sdpProxyThread;

        /// <summary>
        /// Parsed current deployment; null means nothing is deployed, and SetSiteStatus, Redeploy,
        /// ConnectSite and Logout all check for that.
        /// </summary>
        private VpnDeployment _vpnDeployment;
        private bool _redeploying;
        private bool _proxyRunning = false;
        /// <summary>
        /// Cleared by Logout to end ConnectSite retry loops and make ReconnectSite a no-op;
        /// Redeploy sets it again.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// Count of ConnectSite threads still running, changed with Interlocked; Redeploy's wait
        /// loop reads it.
        /// </summary>
        private int _connectingSites;
        /// <summary>
        /// Static so the static PAC callback can reach it; each constructor call overwrites it.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig = null;
        /// <summary>
        /// OS proxy settings captured at construction, after any self-pointing PAC URL is cleared;
        /// Logout writes them back.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig;
        /// <summary>
        /// Raw inputs of the last accepted Deploy, compared so that a repeat of identical inputs
        /// returns early.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        private string _ip4;
        private string _ip6;
        private const string _debugName = "VPN Proxy";

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        /// <summary>
        /// Holding the callback delegates in static readonly fields keeps them reachable for the
        /// process lifetime while native code holds function pointers to them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(VpnProxySiteHandlerControlPacket);
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(VpnProxySiteClose);
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyLog);
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyError);
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyPacUpdated);

        /// <summary>
        /// Native callback for an incoming control packet; param is the site GCHandle allocated in
        /// ConnectSite. The len bytes are copied out of native memory into a managed array before
        /// the site handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            GCHandle handle = GCHandle.FromIntPtr(param);
            VpnProxySite site = (VpnProxySite)handle.Target;

            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            byte[] v = new byte[len];
            Marshal.Copy(buf, v, 0, len);
            
            site.HandleControlPacket(v, len, true);
        }

        /// <summary>
        /// Native callback for a closed gateway; param is the device GCHandle from ConnectSite, and
        /// a zero param is ignored. The site is found by its native id, and nothing happens if it
        /// is no longer registered.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if(param != IntPtr.Zero)
            {
                GCHandle handle = GCHandle.FromIntPtr(param);
                ProxyVpnDevice proxy = (ProxyVpnDevice)handle.Target;
                VpnProxySite site = proxy.GetProxySiteByVpnId(id);

                // If a manual Redeploy is in course, do not do a reconnect
                if(!proxy.IsRedeploying && site != null)
                {
                    Log.Info($"Vpn Site '{site.Name}' closed. Reconnecting.");
                    proxy.ReconnectSite(site);
                }
            }
        }

        /// <summary>
        /// The param argument is not used; the message is only logged as an error.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
        }

        /// <summary>
        /// The native level integer is cast to LogLevel, and an unknown value is logged as a
        /// warning together with the message. A null message is logged as an empty string.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            LogLevel logLevel = (LogLevel)level;
            switch (logLevel)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog($"Invalid Log Level. Message: {message}"));
                    break;
            }
        }

        /// <summary>
        /// The native proxy reports its PAC URL here; a non-empty URL switches the OS to automatic
        /// configuration from that URL, and a null or empty one is ignored.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if(!string.IsNullOrEmpty(pacurl))
            {
                OsProxyConfig config = new OsProxyConfig
                {
                    AutoConfigUrl = pacurl,
                    IsAutoConfigUrlEnabled = true
                };
                _proxyAutoConfig.SetOsProxyConfig(config);
                config = null;
            }
        }

        /// <summary>
        /// Linear scan under the dictionary lock. It returns null when no registered site has this
        /// native id, for example before registration or after Logout has cleared the dictionary.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (KeyValuePair<string, VpnProxySite> item in _vpnProxySites)
                {
                    if(item.Value.ProxySiteId == id)
                    {
                        return item.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The same maxListenPorts value is passed as the range size for both the proxy listener
        /// and the PAC listener.
        /// </summary>
        public ProxyVpnDevice(
            IProxyAutoConfig proxyAutoConfig = null,
            string listenHost = "localhost",
            ushort listenPort = 3128,
            ushort listenPacScriptPort = 3198,
            sbyte maxListenPorts = 10
            )
        {
            // Handle to this device, passed as the param of the error callback.
            GCHandle authHandle = GCHandle.Alloc(this, GCHandleType.Normal);
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current Log.Level is passed as an int when the log callback is installed.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(authHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            // A null argument is replaced by NullProxyAutoConfig so later calls need no null
            // checks.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            // Do not allow chaining of Sdp proxies.
            // This can only happen when previous Sdp process did not finish properly (ex. Crash, lost of power, etc)
            // In such case, reset the current AutoConfigUrl
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":" + listenPacScriptPort + "/"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // The native proxy gets the PAC script of the OS configuration as it stands after that
            // cleanup.
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentOsProxyConfig.GetProxyAutoConfigScript());

            // An upstream default is set only when HTTP is the single enabled proxy; server "host"
            // with port 8080 is passed as "host:8080".
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }


            Log.Info("Running EvsaTix Sdp Proxy");

            // A background thread does not keep the process alive; sdp_proxy_run blocks on it
            // until the loop ends.
            _sdpProxyThread = new Thread(new ThreadStart(SdpProxyLoop))
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Shutdown happens only while the loop is running: the native loop is stopped, the thread
        /// is joined, and then the instance is freed.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if(_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);

                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6 { get { return _ip6; } }

        public string Ip4 { get { return _ip4; } }

        public bool IsRedeploying { get { return _redeploying; } }


        /// <summary>
        /// Accepts and discards the packet, reporting success.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Ignored while nothing is deployed. ConvertToSiteStatus can yield several entries for one
        /// event; each overwrites its key in the table, and the whole table is raised while the
        /// lock is still held.
        /// </summary>
        public void SetSiteStatus(
            string site,
            string gatewayId,  // device id, not ip.
            string gatewayHost, // ip addr
            string gatewayIp,
            VpnSiteStatus status,
            SslErrorCode error,
            int protocolVersion)
        {
            if(_vpnDeployment == null)
            {
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            // ControlConnection sends different status events if Site is Up/Down or Site <-> Internet
            // Need to apply status on all sites.
            lock (_sites)
            {
                var statuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, error, protocolVersion);
                foreach (var statusItem in statuses)
                {
                    var statusKey = statusItem.Key;
                    var statusValue = statusItem.Value;
                    _sites.Statuses[statusKey] = statusValue;
                }


                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // All three inputs are required; a null one only logs a warning.
            if(deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson);
                return;
            }
            // Identical raw inputs are skipped first, and after parsing, an equal deployment is
            // skipped too.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment &&
                p12 == _p12 && ca == _ca)
            {
                return;
            }

            var newDeployment = Json.Serializer.ToObject<VpnDeployment>(deploymentJson);
            if (newDeployment.Equals(_vpnDeployment))
            {
                // No change to the deployment, presumably site status changed, don't redeploy
                return;
            }
            // While the flag is set, close callbacks from gateways torn down during the redeploy
            // do not start reconnects.
            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                // The fields are stored before Redeploy because Redeploy and the ConnectSite
                // threads read them. The finally block clears the flag even if Redeploy throws.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = newDeployment;

                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        /// <summary>
        /// The masked copy of the JSON is only logged; the message that is sent is the unmasked
        /// contract.Message. SiteId must be a registered key, otherwise the dictionary indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // ONLY FOR DEBUGGING PURPOSES !!!!!!!
            string message = Regex.Replace(Json.Serializer.ToJson(contract), @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""", @"""$1"":""*""");
            bool status = false;

            lock (_vpnProxySites)
            {
                VpnProxySite site = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + site.Name + " : " + message);
                status = site.SendTo(Json.Serializer.ToJson(contract.Message), true);
            }

            // A failed send is reported through OnControlChannelErrorReceived with the site id.
            if (!status) OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }

        /// <summary>
        /// The reply text is deserialized into a generic object and raised with the site name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            var response = JsonConvert.DeserializeObject(msg);
            OnControlChannelMessageReceived?.Invoke(site, response);
        }

        /// <summary>
        /// Returns at once if a redeploy is already running. Otherwise a thread runs Logout(false),
        /// which only logs, waits one second, and calls Redeploy(false), whose sdp_proxy_reset
        /// tears down the registered gateways while the existing status entries are kept.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock(_redeployLock)
            {
                if(_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }
            Thread t = new Thread(() =>
            {
                try
                {
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            t.Start();
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            // Does nothing beyond logging unless undeploy is set and a deployment exists.
            if (undeploy && _vpnDeployment != null)
            {
                Log.Info("Restoring OS Proxy Settings: Proxy Auto Config Url: '" + _currentOsProxyConfig.AutoConfigUrl + "'");

                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);

                var deployment = _vpnDeployment;
                // Clearing the cached inputs makes the next Deploy proceed even if it is identical
                // to the previous one.
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                // Set before the dictionary lock is taken, so a ConnectSite thread that finishes
                // connecting afterwards sees it under the same lock and unregisters itself.
                _keepConnecting = false;

                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    // Sites are looked up by the names in the deployment; each registered one is
                    // removed from the native proxy, logged out, and its tunnel closed.
                    foreach (var vpnsite in deployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(vpnsite.Name))
                        {
                            VpnProxySite vpnProxySite = _vpnProxySites[vpnsite.Name];
                            if (vpnProxySite != null)
                            {
                                Log.Info("Unregistering site '" + vpnsite.Name + "' from SdpProxy");
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);
                                Thread.Sleep(500);
                                vpnProxySite.Logout();
                                vpnProxySite.CloseTunnel(true);
                            }
                        }
                    }
                }

                // Listeners receive an all-disconnected table before it is emptied; no event is
                // raised after the clear.
                MarkAllSitesDown();
                // Locks are taken in the order _sites, then _vpnProxySites.
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }
            }

            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets host, IP and error of every status entry to disconnected and raises one event for
        /// the whole table.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var siteStatus in _sites.Statuses)
                {
                    siteStatus.Value.Host = null;
                    siteStatus.Value.Ip = null;
                    siteStatus.Value.Status = VpnSiteStatus.disconnected.ToString();
                    siteStatus.Value.ErrorCode = (uint)SslErrorCode.NO_ERROR;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// When newSites is true (Deploy), the status table is rebuilt with one fresh entry per
        /// site; when false (Restart), the existing entries are kept.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if(_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (VpnSite site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new Client.Logic.Components.Sites.Types.SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string gatewayIp4 = null;
            string gatewayIp6 = null;
            _keepConnecting = true;

            lock (_vpnProxySites)
            {
                // The native proxy is reset only if sites were registered before, and the
                // dictionary is then emptied so it fills again as sites reconnect.
                if(_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    _vpnProxySites.Clear();
                }
            }

            // The first non-null Ip4 and Ip6 found across the sites become the device addresses.
            // For sites A (Ip4 null) and B (Ip4 set), _ip4 ends up as B's value.
            foreach (VpnSite vpnsite in _vpnDeployment.Sites)
            {
                if(gatewayIp4 == null)
                {
                    gatewayIp4 = vpnsite.Ip4;
                }
                if(gatewayIp6 == null)
                {
                    gatewayIp6 = vpnsite.Ip6;
                }

                Log.Info($"Site '{vpnsite.Name}' Dynamic routes: {vpnsite.EntitlementBasedRouting}");

                VpnProxySite vpnProxySite = new VpnProxySite(vpnsite, this);
                // Starts a connection thread for the new site and returns after a short pause.
                ReconnectSite(vpnProxySite);

                _ip4 = gatewayIp4;
                _ip6 = gatewayIp6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Add DNS Server and DNS Search Domains after to connect to all of gateways

            bool noSites;
            // Waits until at least one site has registered, since DNS setup needs a connected
            // gateway, or until no site is still connecting (none, or all gave up).
            do
            {
                lock (_vpnProxySites)
                {
                    // With two sites still connecting and none registered, the loop keeps waiting;
                    // it exits once one site registers or both threads end. With no connecting
                    // threads it runs once, sleeping 500 ms.
                    noSites = _vpnProxySites.Count==0 && _connectingSites > 0;
                }
                Thread.Sleep(500);
            } while(noSites);

            // Only servers without a colon are added, and only when an IPv4 address was allocated;
            // search domains are processed only if at least one such server was added.
            bool hasDnsServer = false;
            foreach (string d in _vpnDeployment.DnsServers ?? new List<string>())
            {
                if (d.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, d);
                    Log.Info("DNS Server: " + d);
                    hasDnsServer = true;
                }
            }

            if(hasDnsServer)
            {
                bool dnsSearchDomainsFound = false;
                foreach (string _sd in _vpnDeployment.SearchDomains ?? new List<string>())
                {
                    // An ordinary entry is added unchanged; only "dns.server." entries are
                    // rewritten.
                    string s = _sd;

                    // Gestionar el DNS search domain "dns.server.a.b.c.d.search.domain.com"
                    // donde "a.b.c.d" es el servidor al cual se van a enviar las queties de este search domain
                    // Si no se especificÃ³ ip del servidor DNS, se envia al DNS de evsatix (gateway al que estoy conectado)
                    if (_sd.StartsWith("dns.server."))
                    {
                        dnsSearchDomainsFound = true;
                        // i is 11, the index just past the prefix.
                        int i = "dns.server.".Length;
                        if (_sd.IndexOf(':', i) == -1) // do not accept IPv6
                        {
                            // For "dns.server.a.b.c.d.corp" the fourth dot found is the one after
                            // "d", so s becomes "corp" and the server part is "a.b.c.d".
                            int c = 0;
                            int j = i;
                            // Buscar los ultimos 4 puntos y sacar el ipv4
                            while (c < 4 &&
                                (j = _sd.IndexOf('.', j + 1)) != -1)
                            {
                                ++c;
                            }
                            // With fewer than four dots there is no server and domain: the entry is dropped.
                            if (j != -1)
                            {
                                s = _sd.Substring(j + 1);
                                Log.Info("DNS Server: " + _sd.Substring(i, j - i) + " will be used for DNS Search Domain: " + s);
                            }
                            else
                            {
                                s = string.Empty;
                                Log.Warn("Invalid DNS Search Domain: " + _sd);
                            }
                        }
                        else // and do not accept ipv6 without encloseded in []
                        {
                            // Entries containing a colon use the first dot after the prefix as the
                            // separator, so the whole text before it is taken as the server.
                            int j = _sd.IndexOf('.', i);
                            if (j != -1)
                            {
                                s = _sd.Substring(j + 1);
                                Log.Info("DNS Server: " + _sd.Substring(i, j - i) + " will be used for DNS Search Domain: " + s);
                            }
                            else
                            {
                                s = string.Empty;
                                Log.Warn("Invalid DNS Search Domain: " + _sd);
                            }
                        }
                    }

                    // Entries rejected above become empty and are not added.
                    if (s != string.Empty)
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, s);
                        Log.Info("DNS domain: " + s);
                    }
                }

                // Activar si y solo si se encontraron nombres de DNSs que apuntan a servidores especificos.
                // Optimizado para cuando no se usan !
                string dnsServersCSV = string.Join(",", _vpnDeployment.DnsServers ?? new List<string>());
                string dnsSearchDomainsCSV = string.Join(",", _vpnDeployment.SearchDomains ?? new List<string>());
                // The rewriter receives the full raw server and search-domain lists, unfiltered.
                if( dnsSearchDomainsFound ) {
                    SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersCSV, dnsSearchDomainsCSV);
                }
            }
        }

        /// <summary>
        /// No-op after Logout. A site that is already registered (id not -1) is first removed from
        /// the native proxy, marked unregistered, and has its tunnel closed.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting) return;

            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // The count is raised before the thread starts, so Redeploy's wait loop sees the site
            // as connecting immediately.
            Interlocked.Increment(ref _connectingSites);
            Thread t = new Thread(
                () => { ConnectSite(site); Interlocked.Decrement(ref _connectingSites); })
            {
                IsBackground = true
            };
            t.Start();

            // Dar algo de tiempo para que el ya iniciado thread pueda acceder a 'site' sin bloqueos
            Thread.Sleep(50);
        }

        /// <summary>
        /// The deployment is read once; the loop retries every 2 s while _keepConnecting holds,
        /// except after client-certificate, CA-certificate or name errors, which end it.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            var deployment = _vpnDeployment;
            if(deployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            while(_keepConnecting)
            {
                SslErrorCode ret = site.Connect(_p12, _ca);
                if (ret == SslErrorCode.NO_ERROR)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // Native code hands these handles back: the site handle to
                    // VpnProxySiteHandlerControlPacket and the device handle to VpnProxySiteClose.
                    GCHandle sslHandle = GCHandle.Alloc(site, GCHandleType.Normal);
                    GCHandle proxyHandle = GCHandle.Alloc(this, GCHandleType.Normal);
                    // Null names and IPs are passed to native code as empty strings.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                        _proxyPtr,
                        site.Name ?? "",
                        site.Ip4 ?? "",
                        site.Ip6 ?? "",
                        site.TunnelContext,
                        vpnCtrlCallback,
                        GCHandle.ToIntPtr(sslHandle),
                        vpnCloseCallback,
                        GCHandle.ToIntPtr(proxyHandle));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        // Logout ran while this site connected: it is not left registered.
                        if (!_keepConnecting)
                        {
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                            site.CloseTunnel(false);
                            return;
                        }
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");

                    // Breaking out ipv4 and ipv6 so we don't invoke a cross-library function that we don't need to.
                    foreach (string routeIp4 in site.Routes)
                    {
                        string[] parts = routeIp4.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4!=null ||
                            parts[0].IndexOf(':') != -1 &&  site.Ip6!=null)
                        {
                            AddSiteRoute(site.ProxySiteId, routeIp4);
                            Log.Debug("Site '" + site.Name + "' Static route: " + routeIp4);
                        }
                    }

                    // Excluded routes follow the same family filter as the static routes.
                    foreach (string routeIp4 in site.ExcludedRoutes)
                    {
                        string[] parts = routeIp4.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                            parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, routeIp4);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + routeIp4);
                        }
                    }

                    // Dynamic routes are added in the same way as static routes, after the
                    // excluded ones.
                    foreach (string routeIp4 in site.DynamicRoutes)
                    {
                        string[] parts = routeIp4.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                            parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                        {
                            AddSiteRoute(site.ProxySiteId, routeIp4);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + routeIp4);
                        }
                    }
                    return;
                }

                // Any other error is treated as transient and retried after 2 s.
                if(ret != SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR &&
                    ret != SslErrorCode.ERR_CONNECT_CA_CERT_ERROR &&
                    ret != SslErrorCode.ERR_CONNECT_NAME_ERROR)
                {
                    Thread.Sleep(2000);
                    // Try again to connect to site
                    continue;
                }

                Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                return;
            }
        }

        /// <summary>
        /// Expects "address/prefix"; an entry without a slash makes parts[1] throw
        /// IndexOutOfRangeException.
        /// </summary>
        public void AddSiteRoute(long siteId, string routeIp4)
        {
            if(_proxyPtr != IntPtr.Zero)
            {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Adding route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Same "address/prefix" split as AddSiteRoute, passed to the excluded-route call.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Adding Excluded route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Same split, passed to the route-removal call.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] parts = routeIp4.Split('/');
                Log.Debug($"Removing route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Blocks in sdp_proxy_run on the background thread. A nonzero result throws on that
        /// thread; a normal return clears _proxyRunning, which stops the finalizer from shutting
        /// the proxy down.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;

            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }

            _proxyRunning = false;
        }
    }
}
