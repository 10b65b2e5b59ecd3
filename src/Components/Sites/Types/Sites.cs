using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Tunnel status of every deployed site, keyed by site name.
    /// </summary>
    public class Sites
    {
        public IDictionary<string, SiteStatus> Statuses { get; } = new Dictionary<string, SiteStatus>();
    }
}
