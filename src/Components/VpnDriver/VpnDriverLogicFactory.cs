/*
 * Holds the VPN device and the certificate provider once, so every VpnDriverLogic that Create
 * builds shares them and differs only in the site status provider passed in.
 */
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogicFactory
    {
        private readonly IVpnDevice _device;
        private readonly ICertificateProvider _certificateProvider;

        public VpnDriverLogicFactory(IVpnDevice device, ICertificateProvider certificateProvider)
        {
            _device = device;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Each call builds a new instance and nothing is cached.
        /// </summary>
        public VpnDriverLogic Create(SiteStatusProvider siteStatusProvider)
        {
            return new VpnDriverLogic(_device, _certificateProvider, siteStatusProvider);
        }
    }
}
