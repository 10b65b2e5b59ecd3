using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    public static class SiteConfigToDeploy
    {
        /// <summary>
        /// Turns one gateway status event into the status entries it sets, keyed by site name.
        /// </summary>
        public static IDictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp,
            VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus { GatewayId = gatewayId, Host = gatewayHost, Ip = gatewayIp, Status = status.ToString(), ErrorCode = (uint)error }
            };
        }
    }
}
