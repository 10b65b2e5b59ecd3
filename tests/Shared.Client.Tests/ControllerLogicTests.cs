using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Xunit;

namespace Shared.Client.Tests
{
    /// <summary>
    /// The StandInController fixture is shared by every test in this class. Tests that change its
    /// configuration or CA must keep this in mind, and the rotation test uses a controller of its
    /// own.
    /// </summary>
    public class ControllerLogicTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;
        /// <summary>
        /// A new instance per test, so Consumed and RenewalResults only hold what the current test
        /// caused.
        /// </summary>
        private readonly RecordingLifeCycle _lifeCycle = new RecordingLifeCycle();
        /// <summary>
        /// The test's own clock. ControllerLogic sees only the times passed to Process, not the
        /// wall clock.
        /// </summary>
        private Time _now = Time.GetTimeInSecondsSinceStart();

        public ControllerLogicTests(StandInController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Records what the logic hands over before passing it on to the real lifecycle handling.
        /// </summary>
        private class RecordingLifeCycle : UserActionLifeCycleLogic
        {
            public readonly List<IConsumable> Consumed = new List<IConsumable>();
            public readonly List<ErrorMessage> RenewalResults = new List<ErrorMessage>();

            /// <summary>
            /// A desktop ActionCenter with a dummy shortcut handler; the other two dependencies are
            /// left null.
            /// </summary>
            public RecordingLifeCycle() : base(new ActionCenter(new DummyShortcutHandler(), ClientType.Desktop), null, null)
            {
            }

            public override void Consume(IConsumable consumable)
            {
                Consumed.Add(consumable);
                base.Consume(consumable);
            }

            public override void TokenRenewalResult(ErrorMessage errorMessage)
            {
                RenewalResults.Add(errorMessage);
                base.TokenRenewalResult(errorMessage);
            }
        }

        /// <summary>
        /// The logic shares the client's API, token and certificate objects, so changes it makes
        /// show up in client.Tokens and client.Certificates.
        /// </summary>
        private ControllerLogic Start(ControllerClient client, LoginData loginData)
        {
            return new ControllerLogicFactory(false, client.Api, client.Tokens, client.Certificates).Create(loginData, _lifeCycle);
        }

        /// <summary>
        /// One pass, later than the back-off of any failed pass before it.
        /// </summary>
        private void Process(ControllerLogic logic)
        {
            // Each pass is 600 s after the previous one. Three passes, for example, land at
            // start+600, start+1200 and start+1800, beyond any retry wait a failed pass set.
            _now = _now + (TimePassed) 600;
            logic.Process(_now);
        }

        [Fact]
        public void TokenNearItsEndIsRefreshedWithItsClaimsAndTheNextCaIsFetched()
        {
            var client = new ControllerClient();
            var logic = Start(client, client.SignIn(_controller, "Local", "alice", "alice-pw"));
            var old = client.Tokens.ClaimsToken;
            // Leaving the token 60 s of life puts it in the refresh window but not past expiry, as
            // the next assertion confirms.
            client.Tokens.UpdateTokenId(old.Info.TokenId, 60);
            Assert.Equal(TokenValidity.NeedsRefresh, client.Tokens.ClaimsTokenValidity);

            Process(logic);

            // A refresh yields a token with a new jti from the controller.
            Assert.NotEqual(old.Info.TokenId, client.Tokens.ClaimsToken.Info.TokenId);
            Assert.Equal(TokenValidity.Valid, client.Tokens.ClaimsTokenValidity);
            // The shared controller has a next CA, and a refresh also stores it for the host
            // localhost.
            Assert.Equal(_controller.Context.NextCaPem, client.Storage.FetchNextCaCertificate("localhost"));
        }

        [Fact]
        public void ExpiredTokenIsRenewedWithStoredCredentialsAndItsNoticesPassedOn()
        {
            var client = new ControllerClient();
            var logic = Start(client, client.SignIn(_controller, "Local", "bob", "bob-pw"));
            var entitlements = client.Tokens.AuthorizationData;
            // A lifetime of 0 marks the claims token as expired, so a full renewal is needed
            // rather than a refresh.
            client.Tokens.UpdateTokenId(client.Tokens.ClaimsToken.Info.TokenId, 0);

            Process(logic);

            Assert.Equal(TokenValidity.Valid, client.Tokens.ClaimsTokenValidity);
            Assert.NotSame(entitlements, client.Tokens.AuthorizationData);
            // Renewing with bob's stored credentials passes on his password-expiry notice as the
            // single consumable.
            var warning = Assert.IsType<PasswordWarningConsumable>(Assert.Single(_lifeCycle.Consumed));
            Assert.Equal("2027-01-31T00:00:00Z", warning.Expires);
            // A single null entry means the one renewal succeeded.
            Assert.Equal(new ErrorMessage[] { null }, _lifeCycle.RenewalResults);
        }

        [Fact]
        public void WithoutStoredCredentialsTheUserRenewsUntilTheControllerAccepts()
        {
            var client = new ControllerClient();
            var loginData = client.SignIn(_controller, "Local", "alice", "alice-pw");
            var provider = (CredentialProvider) loginData.IdentityProvider;
            // Without credentials the logic cannot renew by itself and has to ask the user through
            // a TokenRenewalConsumable.
            provider.Credentials = null;
            var logic = Start(client, loginData);
            client.Tokens.ClaimsTokenValidity = TokenValidity.Expired;

            Process(logic);
            // The second pass must not post a second renewal request while the first one is still
            // open.
            Process(logic);
            var renewal = Assert.IsType<TokenRenewalConsumable>(Assert.Single(_lifeCycle.Consumed));

            provider.Credentials = new Credentials("alice", "wrong");
            // OnRenewed lets the logic retry with the new credentials on the next pass; here they
            // are wrong.
            renewal.OnRenewed();
            Process(logic);
            Assert.Equal(DisplayMessages.InvalidPassword, _lifeCycle.RenewalResults.Single().Message);

            // After the refusal, the next pass posts a new renewal request as the second
            // consumable.
            Process(logic);
            renewal = Assert.IsType<TokenRenewalConsumable>(_lifeCycle.Consumed[1]);
            provider.Credentials = new Credentials("alice", "alice-pw");
            renewal.OnRenewed();
            Process(logic);
            // The second result is null, meaning success.
            Assert.Null(_lifeCycle.RenewalResults[1]);
            Assert.Equal(TokenValidity.Valid, client.Tokens.ClaimsTokenValidity);
        }

        [Fact]
        public void RevokedClaimsTokenRefusedForEntitlementsIsReplacedFirst()
        {
            var client = new ControllerClient();
            var logic = Start(client, client.SignIn(_controller, "Local", "alice", "alice-pw"));
            var old = client.Tokens.ClaimsToken;
            // The controller now refuses this jti in ReadToken, although the client still
            // considers it valid.
            _controller.Context.RevokedTokenIds[old.Info.TokenId] = true;
            // Expiring the entitlements forces a request that presents the revoked claims token.
            client.Tokens.EntitlementTokensValidity = TokenValidity.Expired;

            Process(logic);
            // The refusal only marks the claims token as expired; replacing it takes the next
            // pass.
            Assert.Equal(TokenValidity.Expired, client.Tokens.ClaimsTokenValidity);
            Process(logic);

            Assert.NotEqual(old.Info.TokenId, client.Tokens.ClaimsToken.Info.TokenId);
            Assert.Equal(TokenValidity.Valid, client.Tokens.EntitlementTokensValidity);
            // The two entitlement tokens are Site A and Site B, fetched with the new claims token.
            Assert.Equal(2, client.Tokens.AuthorizationData.Tokens.Count);
        }

        [Fact]
        public void LosingEveryEntitlementLogsOut()
        {
            var client = new ControllerClient();
            var logic = Start(client, client.SignIn(_controller, "Local", "dave", "dave-pw"));
            ErrorMessage logout = null;
            logic.OnLogout += (removeCredentials, error) => logout = error;
            // This changes the shared fixture's configuration, so other tests in this class must
            // not rely on dave's sites.
            _controller.Context.Config.FindUser("dave").Sites.Clear();
            client.Tokens.EntitlementTokensValidity = TokenValidity.Expired;

            Process(logic);

            Assert.Equal(DisplayMessages.NoEntitlementToken, logout.Message);
        }

        [Fact]
        public void RotatedControllerCaIsFollowedWithTheStoredNextCa()
        {
            // A controller of its own, so rotating its CA leaves the shared fixture untouched.
            using (var controller = StandInController.With(c => { }))
            {
                var client = new ControllerClient();
                var logic = Start(client, client.SignIn(controller, "Local", "alice", "alice-pw"));
                // This first pass stores the next CA that the later connection will need.
                Process(logic);
                controller.Context.RotateCa();
                // A new connection meets the next CA's server certificate.
                client.Api.CleanUp();

                Process(logic);
                // The pass that meets the unknown certificate fails and leaves the API
                // uninitialized.
                Assert.False(client.Api.IsInitialized);
                // The following pass connects with the stored next CA and takes it as the CA.
                Process(logic);

                Assert.Equal(controller.Context.CaPem, client.Certificates.CaCertificate);
                Assert.Equal(controller.Context.CaPem, client.Storage.FetchCaCertificate("localhost"));
                // The VPN certificate is issued again, now by the rotated CA.
                Assert.True(controller.Context.IsIssuedByCa(client.Certificates.VpnCertificate));
                Assert.Equal(TokenValidity.Valid, client.Tokens.ClaimsTokenValidity);
            }
        }
    }
}
