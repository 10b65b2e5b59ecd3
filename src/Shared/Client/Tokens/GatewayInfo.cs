using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// A gateway of a site, as the site's entitlement token describes it.
    /// </summary>
    public class GatewayInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string Protocol { get; set; }

        public int Weight { get; set; }

        public string ControlChannelUrl { get; set; }
    }
}
