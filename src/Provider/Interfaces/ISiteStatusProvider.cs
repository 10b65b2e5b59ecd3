using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Tunnel status of the signed-in user's sites.
    /// </summary>
    public interface ISiteStatusProvider
    {
        /// <summary>
        /// Status per site name, as last reported by the VPN device; Status is a VpnSiteStatus name.
        /// </summary>
        Sites Sites { get; }
    }
}
