using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The entitlement token of one site: the raw JWT the gateways check and the site it describes.
    /// </summary>
    public class EntitlementToken
    {
        public string Raw { get; set; }

        public string TokenId { get; set; }

        public DateTime Expires { get; set; }

        public SiteInfo SiteInfo { get; set; }

        public SiteEntitlements SiteEntitlements { get; set; }
    }
}
