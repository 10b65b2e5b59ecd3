namespace Shared.Proxy
{
    /// <summary>
    /// Used where no platform proxy settings are managed: reports no proxy and applies nothing.
    /// </summary>
    public class NullProxyAutoConfig : IProxyAutoConfig
    {
        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }

        public void SetOsProxyConfig(OsProxyConfig config)
        {
        }
    }
}
