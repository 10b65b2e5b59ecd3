/*
 * Builds the VPN deployment JSON for the session and holds a snapshot of each site's tunnel
 * status. UpdateSiteConfig reruns whenever entitlement tokens or DNS settings change, and Dispose
 * removes both handlers. Nothing is built at construction, so DeploymentJson stays null until the
 * first event or an explicit call. UpdateSiteStatus copies the device's statuses and swaps the
 * copy in as Sites.
 */
using System;
using System.Linq;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// The sites of the session: the deployment built from the entitlement tokens and the
    /// controller's DNS settings, and the tunnel status the VPN device reports for each.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ControllerApi _controllerApi;

        public SiteStatusProvider(ITokenProvider tokenProvider, ControllerApi controllerApi)
        {
            _tokenProvider = tokenProvider;
            _controllerApi = controllerApi;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _controllerApi.OnDnsSettingsChanged += UpdateSiteConfig;
        }

        /// <summary>
        /// Starts empty, and this class only ever replaces it whole.
        /// </summary>
        public Types.Sites Sites { get; private set; } = new Types.Sites();

        /// <summary>
        /// JSON of the VpnDeployment to deploy; null until UpdateSiteConfig found entitlements.
        /// </summary>
        public string DeploymentJson { get; private set; }

        /// <summary>
        /// Rebuilds the deployment from the current entitlement tokens and DNS settings.
        /// </summary>
        public void UpdateSiteConfig()
        {
            var tokens = _tokenProvider.AuthorizationData?.Tokens;
            // Missing authorization data and an empty token list both clear the JSON, so a
            // deployment is not kept after entitlements go away.
            if (tokens == null || tokens.Count == 0)
            {
                DeploymentJson = null;
                return;
            }
            // One VpnSite per entitlement token, in token order, plus the controller's current DNS
            // servers and search domains.
            DeploymentJson = Serializer.ToJson(new VpnDeployment
            {
                Sites = tokens.Select(token => ToVpnSite(token.SiteInfo)).ToList(),
                DnsServers = _controllerApi.DnsSettings.DnsServers,
                SearchDomains = _controllerApi.DnsSettings.DnsSearchDomains
            });
        }

        /// <summary>
        /// Takes a copy of the statuses the device reported.
        /// </summary>
        public void UpdateSiteStatus(Types.Sites sites)
        {
            var copy = new Types.Sites();
            // Locks the same Sites object the device updates, so the copy comes from one
            // consistent state.
            lock (sites)
            {
                foreach (var status in sites.Statuses)
                {
                    copy.Statuses[status.Key] = new SiteStatus { GatewayId = status.Value.GatewayId, Host = status.Value.Host, Ip = status.Value.Ip, Status = status.Value.Status, ErrorCode = status.Value.ErrorCode };
                }
            }
            // A single reference assignment, so a reader of Sites sees either the previous
            // snapshot or the complete new one.
            Sites = copy;
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _controllerApi.OnDnsSettingsChanged -= UpdateSiteConfig;
        }

        /// <summary>
        /// The passed data is not read; UpdateSiteConfig fetches the tokens again from the token
        /// provider.
        /// </summary>
        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            UpdateSiteConfig();
        }

        /// <summary>
        /// Gateway ids become strings and Host becomes Hostname; the other site and gateway fields
        /// carry over unchanged.
        /// </summary>
        private static VpnSite ToVpnSite(SiteInfo site)
        {
            return new VpnSite
            {
                Name = site.Name,
                Ip4 = site.Ip4,
                Ip6 = site.Ip6,
                Routes = site.Routes,
                ExcludedRoutes = site.ExcludedRoutes,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                Gateways = site.Gateways.Select(gateway => new VpnGateway
                {
                    Id = gateway.Id.ToString(),
                    Hostname = gateway.Host,
                    Port = gateway.Port,
                    Protocol = gateway.Protocol,
                    Weight = gateway.Weight
                }).ToList()
            };
        }
    }
}
