using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Vpn;
using Shared.Debug;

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
            var hosts = new Dictionary<string, string>();
            if (sites != null)
            {
                lock (sites)
                {
                    hosts = sites.Statuses.ToDictionary(status => status.Key, status => status.Value?.Host);
                }
            }

            var siteNames = hosts.Keys.ToList();

            foreach (var removed in _gatewayLogics.Keys.Except(siteNames).ToList())
            {
                Log.Info($"Site '{removed}' is no longer deployed.");
                _gatewayLogics[removed]?.Dispose();
                _gatewayLogics.Remove(removed);
                _clientAppSources.Remove(removed);
            }

            foreach (var siteName in siteNames)
            {
                _gatewayLogics.TryGetValue(siteName, out var gatewayLogic);
                if (gatewayLogic == null)
                {
                    gatewayLogic = CreateGatewayLogic(siteName, hosts[siteName]);
                    _gatewayLogics[siteName] = gatewayLogic;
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
            return _gatewayLogics.Select(entry => new Site { Name = entry.Key, Connected = entry.Value?.IsConnected ?? false }).ToList();
        }

        public void Dispose()
        {
            foreach (var gatewayLogic in _gatewayLogics.Values)
            {
                gatewayLogic?.Dispose();
            }

            _gatewayLogics.Clear();
            _clientAppSources.Clear();
        }

        /// <summary>
        /// The gateway whose host the tunnel reports, else the site's first gateway.
        /// </summary>
        private IGatewayLogic CreateGatewayLogic(string siteName, string host)
        {
            var gateways = _tokenProvider.GetEntitlementToken(siteName)?.SiteInfo.Gateways;
            var gateway = gateways?.Find(info => info.Host == host) ?? gateways?.FirstOrDefault();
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
