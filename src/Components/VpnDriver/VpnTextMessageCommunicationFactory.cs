using Shared.Base.Stream.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Control channels over the VPN device: one per site, carried in the site's tunnel.
    /// </summary>
    public class VpnTextMessageCommunicationFactory : ITextMessageCommunicationFactory
    {
        private readonly IVpnDevice _device;

        public VpnTextMessageCommunicationFactory(IVpnDevice device)
        {
            _device = device;
        }

        public ITextMessageCommunication Create(string siteId, string gatewayName, string controlChannelUrl)
        {
            return new VpnTextMessageCommunication(_device, siteId);
        }
    }
}
