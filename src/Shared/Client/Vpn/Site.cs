using System.Collections.Generic;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// A site row of the UI.
    /// </summary>
    public class Site
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public int EntitlementCount { get; set; }
        public bool Connected { get; set; }

        /// <summary>
        /// Compares by value, in order, so the UI is sent the list only when something changed.
        /// </summary>
        public static bool AreSitesEqual(List<Site> a, List<Site> b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            for (var i = 0; i < a.Count; i++)
            {
                if (a[i].Name != b[i].Name || a[i].ShortName != b[i].ShortName || a[i].Description != b[i].Description ||
                    a[i].EntitlementCount != b[i].EntitlementCount || a[i].Connected != b[i].Connected)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
