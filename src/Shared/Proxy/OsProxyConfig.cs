namespace Shared.Proxy
{
    /// <summary>
    /// The operating system's proxy settings: a proxy auto-config URL and a manual HTTP proxy.
    /// </summary>
    public class OsProxyConfig
    {
        public string AutoConfigUrl { get; set; } = "";

        public bool IsAutoConfigUrlEnabled { get; set; }

        public ProxySetting HttpProxy { get; set; } = new ProxySetting();

        /// <summary>Number of enabled manual proxies.</summary>
        public int TotalProxies => HttpProxy.IsEnabled ? 1 : 0;

        /// <summary>
        /// A PAC script that sends traffic where these settings do, or "" for direct connections.
        /// </summary>
        public string GetProxyAutoConfigScript()
        {
            return HttpProxy.IsEnabled
                ? "function FindProxyForURL(url, host) { return \"PROXY " + HttpProxy.Server + ":" + HttpProxy.Port + "\"; }"
                : "";
        }
    }
}
