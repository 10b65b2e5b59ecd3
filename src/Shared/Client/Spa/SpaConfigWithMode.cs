namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet authorization of a site: mode, name and key handed to the tunnel shim.
    /// </summary>
    public class SpaConfigWithMode : SpaConfig
    {
        public string Mode { get; set; }

        public string Name { get; set; }

        public string Key { get; set; }
    }
}
