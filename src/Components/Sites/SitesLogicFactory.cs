/*
 * Holds the services that gateway connections need and, on each call, wires a SitesLogic to a
 * GatewayLogicFactory built for that session.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, TimeoutSettings timeoutSettings,
            ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedTokenConsumer, ICertificateProvider certificateProvider)
        {
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// The gateways' remedies go to the user-action lifecycle.
        /// </summary>
        public SitesLogic Create(SiteStatusProvider siteStatusProvider, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            // A new GatewayLogicFactory per call binds the given site status provider and
            // user-action lifecycle. Gateway logics of one SitesLogic therefore report to that
            // session's objects. The other arguments are the shared instances from the
            // constructor.
            var gatewayLogicFactory = new GatewayLogicFactory(_vpnCommunicationFactory, _timeoutSettings, _tokenProvider,
                _untrustedTokenConsumer, _certificateProvider, siteStatusProvider, userActionLifeCycleLogic);
            // The token provider goes to SitesLogic as well, since it looks up each site's
            // gateways in that site's entitlement token.
            return new SitesLogic(gatewayLogicFactory, _tokenProvider);
        }
    }
}
