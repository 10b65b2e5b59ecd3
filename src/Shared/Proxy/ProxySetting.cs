namespace Shared.Proxy
{
    /// <summary>
    /// One manual proxy of the operating system's settings.
    /// </summary>
    public class ProxySetting
    {
        public bool IsEnabled { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }
    }
}
