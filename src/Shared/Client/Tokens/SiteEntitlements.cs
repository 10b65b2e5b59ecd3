using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The entitlements the user holds on one site.
    /// </summary>
    public class SiteEntitlements
    {
        public string Name { get; set; }

        public List<Entitlement> Entitlements { get; set; } = new List<Entitlement>();
    }
}
