using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Keeps one gateway logic per deployed site, for the gateway its tunnel runs to (the device
    /// carries one control channel per site), and drives them each tick.
    /// </summary>
    public class SitesLogic : IDisposable
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly ITokenProvider _tokenProvider;

        /// <summary>
        /// Site name → its gateway logic; null while the site has no entitlement token yet.
        /// </summary>
        private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new Dictionary<string, IGatewayLogic>();
        private readonly Dictionary<string, ClientAppSource> _clientAppSources = new Dictionary<string, ClientAppSource>();

        /// <summary>
        /// Sites whose tunnel the device last reported Up.
        /// </summary>
        private readonly HashSet<string> _tunnelsUp = new HashSet<string>();

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, ITokenProvider tokenProvider)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// Idle once every site's gateway is signed in.
        /// </summary>
        public LogicStatus Status => _gatewayLogics.Values.All(logic => logic != null && logic.IsConnected) ? LogicStatus.Idle : LogicStatus.Working;

        /// <summary>
        /// The app lists of the sites' gateways.
        /// </summary>
        public IEnumerable<ClientAppSource> ClientAppSources => _clientAppSources.Values;

        public void SynchronizeSites(Types.Sites sites, Time currentTime)
        {
            // The device changes the statuses under this lock.
            var statuses = new Dictionary<string, SiteStatus>();
            if (sites != null)
            {
                lock (sites)
                {
                    statuses = sites.Statuses.ToDictionary(status => status.Key, status => status.Value ?? new SiteStatus());
                }
            }

            var siteNames = statuses.Keys.ToList();

            foreach (var removed in _gatewayLogics.Keys.Except(siteNames).ToList())
            {
                Log.Info($"Site '{removed}' is no longer deployed.");
                _gatewayLogics[removed]?.Dispose();
                _gatewayLogics.Remove(removed);
                _clientAppSources.Remove(removed);
                _tunnelsUp.Remove(removed);
            }

            foreach (var siteName in siteNames)
            {
                var status = statuses[siteName];
                _gatewayLogics.TryGetValue(siteName, out var gatewayLogic);
                // A failover moves the tunnel to another gateway, whose control channel is then used.
                if (gatewayLogic != null && status.GatewayId != null && gatewayLogic.GatewayName != FindGateway(siteName, status.GatewayId)?.Name)
                {
                    gatewayLogic.Dispose();
                    gatewayLogic = null;
                }

                if (gatewayLogic == null)
                {
                    gatewayLogic = CreateGatewayLogic(siteName, status.GatewayId);
                    _gatewayLogics[siteName] = gatewayLogic;
                }

                if (status.Status != nameof(VpnSiteStatus.Up))
                {
                    _tunnelsUp.Remove(siteName);
                }
                else if (_tunnelsUp.Add(siteName))
                {
                    // The gateway behind a new tunnel may hold no session of this client.
                    gatewayLogic?.ForceReconnect();
                }

                gatewayLogic?.Process(currentTime);
            }
        }

        /// <summary>
        /// New Site objects on every call, so callers may change them and compare with an earlier
        /// result.
        /// </summary>
        public List<Site> GetSites()
        {
            return _gatewayLogics.Select(entry => new Site { Name = entry.Key, Connected = _tunnelsUp.Contains(entry.Key) && (entry.Value?.IsConnected ?? false) }).ToList();
        }

        public void Dispose()
        {
            foreach (var gatewayLogic in _gatewayLogics.Values)
            {
                gatewayLogic?.Dispose();
            }

            _gatewayLogics.Clear();
            _clientAppSources.Clear();
            _tunnelsUp.Clear();
        }

        /// <summary>
        /// The site's gateway of the id the tunnel reports, else its first gateway.
        /// </summary>
        private GatewayInfo FindGateway(string siteName, string gatewayId)
        {
            var gateways = _tokenProvider.GetEntitlementToken(siteName)?.SiteInfo.Gateways;
            return gateways?.Find(info => info.Id.ToString() == gatewayId) ?? gateways?.FirstOrDefault();
        }

        private IGatewayLogic CreateGatewayLogic(string siteName, string gatewayId)
        {
            var gateway = FindGateway(siteName, gatewayId);
            if (gateway == null)
            {
                return null;
            }

            var clientAppSource = new ClientAppSource();
            var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(siteName, gateway.Name, $"{siteName}/{gateway.Name}", clientAppSource);
            if (gatewayLogic != null)
            {
                _clientAppSources[siteName] = clientAppSource;
            }

            return gatewayLogic;
        }
    }
}
