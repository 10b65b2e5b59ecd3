using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Proxy;
using Stubs.Server;
using Xunit;

namespace Shared.Client.Tests
{
    /// <summary>
    /// The gateways' control channels as the program joins them: SitesLogic → GatewayLogic →
    /// ControlChannelClient → VPN device → stand-in gateway, with alice signed in at the stand-in
    /// controller and the gateways' prompts going to the user-action lifecycle and the ActionCenter.
    /// </summary>
    public sealed class GatewayTests : IClassFixture<GatewayTests.StandIn>, IDisposable
    {
        /// <summary>
        /// One stand-in controller with its gateways (server.json on free ports) for the class; a
        /// test that changes its configuration puts it back.
        /// </summary>
        public sealed class StandIn : IDisposable
        {
            public StandIn()
            {
                // The configuration is changed inside With, before GatewayServer.Start reads it.
                Controller = StandInController.With(config => config.Sites.ForEach(site => site.Gateways.ForEach(gateway => gateway.Port = 0)));
                Gateways = GatewayServer.Start(Controller.Context);
                GatewayRpc.RegisterCommands(Controller.Context);
            }

            public StandInController Controller { get; }

            /// <summary>
            /// Settable because a test stops the servers and starts new ones; the fixture's Dispose
            /// then stops whichever servers are current.
            /// </summary>
            public GatewayServer Gateways { get; set; }

            public void Dispose()
            {
                Gateways.Stop();
                Controller.Dispose();
            }
        }

        private readonly StandIn _standIn;
        /// <summary>
        /// xUnit creates the class for each test, so the client, device and ActionCenter are new in
        /// every test, while the StandIn is shared.
        /// </summary>
        private readonly ControllerClient _client = new ControllerClient();
        private readonly ProxyVpnDevice _device = new ProxyVpnDevice();
        private readonly ActionCenter _center = new ActionCenter(new DummyShortcutHandler(), ClientType.Desktop);
        /// <summary>
        /// Null until Start runs; Dispose uses ?. so a test that fails before Start does not throw
        /// while disposing.
        /// </summary>
        private SiteStatusProvider _status;
        private VpnDriverLogic _driver;
        private UserActionLifeCycleLogic _lifecycle;
        private SitesLogic _sites;
        private ClientAppLogic _apps;

        public void Dispose()
        {
            // Disposed in reverse of the order in which Start creates them.
            _apps?.Dispose();
            _sites?.Dispose();
            _driver?.Dispose();
            _status?.Dispose();
        }

        public GatewayTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        private ServerContext Context => _standIn.Controller.Context;

        /// <summary>
        /// Read again on each access, so TickUntil conditions always see the current pending list.
        /// </summary>
        private List<IAction> Pending => _center.GetPendingConsumerActions();

        /// <summary>
        /// Alice signed in at the stand-in, and the logics created as BusinessLogic creates them, the
        /// VPN driver deploying her sites to the device.
        /// </summary>
        private void Start()
        {
            var loginData = _client.SignIn(_standIn.Controller, "Local", "alice", "alice-pw");
            _status = new SiteStatusProvider(_client.Tokens, _client.Api);
            // The driver reads sites from the status provider, so the provider has to exist first.
            _driver = new VpnDriverLogicFactory(_device, _client.Certificates).Create(_status);
            _lifecycle = new UserActionLogicFactory(_center, _client.Api).Create(loginData.IdentityProvider);
            // The sites logic needs both the status provider and the lifecycle, and the apps logic
            // needs the sites logic, which fixes the order of creation.
            _sites = new SitesLogicFactory(new VpnTextMessageCommunicationFactory(_device), new TimeoutSettings(), _client.Tokens,
                _client.DeviceClaims, _client.Certificates).Create(_status, _lifecycle);
            _apps = new ClientAppsFactory(_center).Create(_sites, _lifecycle);
            // Parses alice's site entitlements, then asks the status provider for the site
            // configuration.
            _apps.ParseEntitlementToken(_client.Tokens.AuthorizationData.SiteEntitlements);
            _status.UpdateSiteConfig();
        }

        /// <summary>
        /// Runs the logics' ticks until the condition holds.
        /// </summary>
        private void TickUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // Assert.True with a message turns an expired deadline into a test failure that
                // reads "timed out".
                Assert.True(DateTime.UtcNow < end, "timed out");
                // Each round ticks the lifecycle, the driver, the site sync and then the apps; the
                // driver and the site sync receive seconds since start.
                _lifecycle.Process();
                _driver.Process(Time.GetTimeInSecondsSinceStart());
                _sites.SynchronizeSites(_status.Sites, Time.GetTimeInSecondsSinceStart());
                _apps.Process();
                Thread.Sleep(50);
            }
        }

        private bool AllSitesConnected()
        {
            var sites = _sites.GetSites();
            // True only for exactly two sites that are all connected; a third site or a missing
            // one keeps it false.
            return sites.Count == 2 && sites.All(site => site.Connected);
        }

        private void Command(string line)
        {
            Context.Commands[line.Split(' ')[0]](line.Split(' '));
        }

        /// <summary>
        /// The stand-in's control channels of the site's tunnels.
        /// </summary>
        private IEnumerable<GatewayRpc> Sessions(string site)
        {
            // Collects the site's gateway names, then the live connections keyed by those names,
            // then the RPC objects of their sessions; ToList takes a snapshot.
            var gateways = Context.Config.Sites.Single(s => s.Name == site).Gateways.Select(gateway => gateway.Name);
            return _standIn.Gateways.Connections.Where(c => gateways.Contains(c.Key)).SelectMany(c => c.Value.Keys).Select(c => c.Rpc).ToList();
        }

        private bool GatewayHolds(string site, ClaimsToken token)
        {
            return Sessions(site).Any(session => session.ClaimsTokenId == token.Info.TokenId);
        }

        [Fact]
        public void SitesSignIn_AndTheAnsweredOtpRemedyReachesTheGateway()
        {
            Start();
            // Site A's OTP remedy appears as a pending OtpAction once the sites have signed in.
            TickUntil(() => AllSitesConnected() && Pending.OfType<OtpAction>().Any());
            Assert.True(GatewayHolds("Site A", _client.Tokens.ClaimsToken));

            var otp = Pending.OfType<OtpAction>().Single();
            // The code is computed from the prompt's secret at the current Unix time, as an
            // authenticator would produce it.
            otp.Otp = Totp.Code(otp.Secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            otp.Submit();
            // Waits until the prompt has left the pending list and the refreshed claims token
            // contains the mfa claim.
            TickUntil(() => Pending.Count == 0 && _client.Tokens.ClaimsToken.Info.Claims.Contains("mfa"));

            // update-tokens hands the gateway the claims token the answer earned.
            TickUntil(() => GatewayHolds("Site A", _client.Tokens.ClaimsToken));
            Assert.True(AllSitesConnected());
            Assert.Empty(Pending);
        }

        [Fact]
        public void GatewayPromptsBecomeUserActions()
        {
            var remedies = Context.Config.Sites.Single(site => site.Name == "Site B").Remedies;
            // Together with the existing OTP prompt, these two Site B remedies give three pending
            // prompts: OTP, password and reason.
            remedies.Add(new RemedyConfig { Type = "password", ClaimSuffix = "pw", Message = "Password again", ProviderId = Context.Config.IdentityProviders[0].Id });
            remedies.Add(new RemedyConfig { Type = "reason", ClaimSuffix = "why", Message = "Why?" });
            try
            {
                Start();
                TickUntil(() => Pending.Count == 3);
            }
            finally
            {
                remedies.Clear();
            }

            Command("message Maintenance tonight");

            TickUntil(() => Pending.OfType<DisplayMessageAction>().Any());
            Assert.Single(Pending.OfType<OtpAction>());
            Assert.Single(Pending.OfType<EnterPasswordCredentialsAction>());
            Assert.Single(Pending.OfType<ReasonAction>());
        }

        public static IEnumerable<object[]> Notices => new[]
        {
            new object[] { "renewal", (Func<TokenProvider, bool>) (tokens => tokens.ClaimsTokenValidity == TokenValidity.NeedsRefresh) },
            new object[] { "remove-session alice", (Func<TokenProvider, bool>) (tokens => tokens.ClaimsTokenValidity == TokenValidity.Expired) },
            new object[] { "revoke-token {entitlement} 30", (Func<TokenProvider, bool>) (tokens => tokens.EntitlementTokensValidity == TokenValidity.NeedsRefresh) }
        };

        [Theory]
        [MemberData(nameof(Notices))]
        public void TokenNoticesReachTheTokenProvider(string notice, Func<TokenProvider, bool> marked)
        {
            // A claims token this short-lived is due for its renewal notice at once.
            Context.Config.TokenLifetimeSeconds = notice == "renewal" ? 30 : 3600;
            Start();
            // Reset right after Start, so only the claims token issued at sign-in has the
            // 30-second lifetime.
            Context.Config.TokenLifetimeSeconds = 3600;
            TickUntil(AllSitesConnected);
            if (notice != "renewal")
            {
                Command(notice.Replace("{entitlement}", _client.Tokens.GetEntitlementToken("Site B").TokenId));
            }

            TickUntil(() => marked(_client.Tokens));
        }

        public static IEnumerable<object[]> Rejections => new[]
        {
            new object[] { "claims-invalid", TokenValidity.NeedsRefresh, TokenValidity.Valid },
            new object[] { "claims-revoked", TokenValidity.Expired, TokenValidity.Expired },
            new object[] { "entitlement-revoked", TokenValidity.Valid, TokenValidity.Expired }
        };

        [Theory]
        [MemberData(nameof(Rejections))]
        public void RejectedLoginMarksTheTokenForTheController(string rejection, TokenValidity claims, TokenValidity entitlements)
        {
            Start();
            var tokens = _client.Tokens;
            if (rejection == "claims-invalid")
            {
                var token = tokens.ClaimsToken.Token;
                // Keeps everything up to and including the last dot and replaces the final
                // dot-separated segment with AAAA.
                tokens.ClaimsToken = TokenParser.ParseClaimsToken(token.Substring(0, token.LastIndexOf('.') + 1) + "AAAA");
            }
            else
            {
                Context.RevokedTokenIds[rejection == "claims-revoked" ? tokens.ClaimsToken.Info.TokenId : tokens.GetEntitlementToken("Site B").TokenId] = true;
            }

            TickUntil(() => tokens.ClaimsTokenValidity == claims && tokens.EntitlementTokensValidity == entitlements);
            // In every case Site B must end up not connected.
            Assert.False(_sites.GetSites().Single(site => site.Name == "Site B").Connected);
        }

        [Fact]
        public void GatewayOfAnUnsupportedApiVersion_IsNotSignedIn()
        {
            var site = Context.Config.Sites.Single(s => s.Name == "Site B");
            // The unsupported API version is set only while Start runs and reset to 4 afterwards.
            site.ApiVersion = 99;
            Start();
            site.ApiVersion = 4;

            // Site A connected and a session on Site B's gateway show that the tunnel is up.
            TickUntil(() => _sites.GetSites().Any(s => s.Name == "Site A" && s.Connected) && Sessions("Site B").Any());
            // Past the first back-off, so the gateway logic has tried Site B with its tunnel up.
            var later = DateTime.UtcNow.AddSeconds(3);
            TickUntil(() => DateTime.UtcNow > later);
            Assert.False(_sites.GetSites().Single(s => s.Name == "Site B").Connected);
            Assert.False(GatewayHolds("Site B", _client.Tokens.ClaimsToken));
        }

        [Fact]
        public void WithoutAClaimsTokenNoSiteIsSignedIn_UntilOneComes()
        {
            Start();
            var token = _client.Tokens.ClaimsToken;
            // Removing the token and marking it NeedsRefresh leaves the logics with no claims
            // token to sign in with.
            _client.Tokens.ClaimsToken = null;
            _client.Tokens.ClaimsTokenValidity = TokenValidity.NeedsRefresh;

            var later = DateTime.UtcNow.AddSeconds(3);
            // The three-second wait gives the gateway logic time to attempt a sign-in over Site
            // B's tunnel.
            TickUntil(() => Sessions("Site B").Any() && DateTime.UtcNow > later);
            Assert.DoesNotContain(_sites.GetSites(), site => site.Connected);

            // Only the token is restored; the sites are expected to connect without any change to
            // its validity flag.
            _client.Tokens.ClaimsToken = token;
            TickUntil(AllSitesConnected);
        }

        [Fact]
        public void TokenUpdateWithoutSession_LogsInAgain()
        {
            Start();
            TickUntil(AllSitesConnected);
            var session = Sessions("Site B").Single(rpc => rpc.ClaimsTokenId == _client.Tokens.ClaimsToken.Info.TokenId);
            session.Dispose();

            // The next token goes out with update-tokens; the gateway's NoSession makes the client log in again.
            _client.Tokens.ClaimsToken = _client.Tokens.ClaimsToken;
            TickUntil(() => session.ClaimsTokenId == _client.Tokens.ClaimsToken.Info.TokenId);
        }

        [Fact]
        public void DroppedTunnelTurnsTheSites_AndTheirReturnLogsTheControlChannelsInAgain()
        {
            Start();
            // The device does not reconnect a tunnel that closes while it is still deploying.
            TickUntil(() => AllSitesConnected() && !_device.IsRedeploying);
            // Refused from now on, the device's own re-login included: only a login of the client's
            // control channel of Site B (one gateway, so no failover) makes the refusal reach the token provider.
            Context.RevokedTokenIds[_client.Tokens.GetEntitlementToken("Site B").TokenId] = true;
            // Stopping every gateway drops the tunnels, so all sites must turn disconnected.
            _standIn.Gateways.Stop();
            TickUntil(() => _sites.GetSites().All(site => !site.Connected));

            // New servers replace the stopped ones in the fixture, which stops these at the end.
            _standIn.Gateways = GatewayServer.Start(Context);
            // Once back, the control channel's login for Site B is refused, and the refusal marks
            // the entitlement tokens Expired.
            TickUntil(() => _client.Tokens.EntitlementTokensValidity == TokenValidity.Expired);
        }

        [Fact]
        public void PublishedAppsReachTheActionCenter_AndTheTriggeredOneLaunches()
        {
            Start();
            var launched = new List<string>();
            _center.OnAppShortcutLaunched += (uri, source, handled) => launched.Add(uri);
            TickUntil(() => _center.AppShortcutStore.Apps.Count == 2);
            // Names are sorted so the assertion does not depend on the order of the store.
            Assert.Equal(new[] { "SSH", "Wiki" }, _center.AppShortcutStore.Apps.Select(app => app.Name).OrderBy(name => name));

            // A trigger canceled at once must launch nothing, even after a further second of ticks
            // with all sites connected.
            _center.AppTriggered("wiki-a");
            _center.AppCanceled();
            var later = DateTime.UtcNow.AddSeconds(1);
            TickUntil(() => AllSitesConnected() && DateTime.UtcNow > later);
            Assert.Empty(launched);

            // An uncanceled trigger launches the app's URL once, reported through
            // OnAppShortcutLaunched.
            _center.AppTriggered("wiki-a");
            TickUntil(() => launched.Count == 1);
            Assert.Equal("https://wiki.a.corp.example/", launched[0]);
        }
    }
}
