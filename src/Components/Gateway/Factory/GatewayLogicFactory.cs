/*
 * Builds the connection logic for one gateway of one site. CreateGatewayLogic looks up the site
 * and the gateway in the current authorization data. Only when both exist does it wire a control
 * channel factory for that gateway's URL and API version into a new GatewayLogic. The factory
 * holds only the collaborators passed to its constructor and hands them on to each logic it
 * creates.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
	public class GatewayLogicFactory : IGatewayLogicFactory
	{
		private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
		private readonly TimeoutSettings _timeoutSettings;
		private readonly ITokenProvider _tokenProvider;
		private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
		private readonly ISiteStatusProvider _siteStatusProvider;
		private readonly IRemedyConsumer _remedyConsumer;
		private readonly ICertificateProvider _certificateProvider;

		public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory,
			TimeoutSettings timeoutSettings, ITokenProvider tokenProvider,
			IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
			ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
		{
			_vpnCommunicationFactory = vpnCommunicationFactory;
			_timeoutSettings = timeoutSettings;
			_tokenProvider = tokenProvider;
			_untrustedTokenConsumer = untrustedTokenConsumer;
			_siteStatusProvider = siteStatusProvider;
			_remedyConsumer = remedyConsumer;
			_certificateProvider = certificateProvider;
		}

		/// <summary>
		/// Returns null when the authorization data is absent, when no entitlement token's site
		/// name equals siteId, or when that site lists no gateway named gatewayName, so callers
		/// must check for null before use.
		/// </summary>
		public IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName,
			ClientAppSource clientAppSource)
		{

			var entitlementToken = _tokenProvider.AuthorizationData
				?.Tokens.Find(token => token.SiteInfo.Name == siteId);

			var gatewayInfo = entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

			if (gatewayInfo == null) return null;

			var controlChannelFactory = new ControlChannelFactory(entitlementToken.SiteInfo.ApiVersion, siteId, gatewayName,
				debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider,
				gatewayInfo.ControlChannelUrl);


			// The timeout from this call becomes the logic's reconnect timeout, which gates how
			// often GatewayLogic.Process does any work.
			var gatewayTimeout = TimeoutSettings.CreateBackoffTimeout();
			
			Log.Info(debugName.CreateCallerLog($"Connected on '{gatewayName}'"));
			return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory,
				_tokenProvider, _untrustedTokenConsumer, clientAppSource, gatewayTimeout);
		}
	}
}
