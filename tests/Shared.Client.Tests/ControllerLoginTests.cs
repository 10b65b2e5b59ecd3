using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Stubs.Server;
using Xunit;

namespace Shared.Client.Tests
{
    public class ControllerLoginTests : IClassFixture<StandInController>
    {
        private readonly StandInController _controller;

        public ControllerLoginTests(StandInController controller)
        {
            _controller = controller;
        }

        [Fact]
        public void SignInStoresTokensVpnCertificateAndNotices()
        {
            var client = new ControllerClient();
            var loginData = client.SignIn(_controller, "Local", "alice", "alice-pw");

            Assert.Equal("alice", client.Tokens.ClaimsToken.Info.Username);
            // The tokens follow the order of alice's sites in server.json.
            Assert.Equal(new[] { "Site A", "Site B" }, client.Tokens.AuthorizationData.Tokens.Select(t => t.SiteInfo.Name));
            var site = client.Tokens.GetEntitlementToken("Site A");
            // Each entitlement token carries the site as server.json has it, gateways included,
            // minus entitlements and remedies.
            Assert.Equal(2, site.SiteInfo.Gateways.Count);
            Assert.Equal(new[] { "web-a", "ssh-a" }, site.SiteEntitlements.Entitlements.Select(e => e.Name));
            // The controller signs only a public key, so the private key the client holds must be
            // its own.
            Assert.True(client.Certificates.VpnCertificate.HasPrivateKey);
            Assert.Equal("CN=alice, OU=Users", client.Certificates.VpnCertificate.Subject);
            // The check builds a chain against the controller's CA in use, with revocation checks
            // off.
            Assert.True(_controller.Context.IsIssuedByCa(client.Certificates.VpnCertificate));
            Assert.True(client.LoginApi.IsControllerInitialized());
            Assert.Contains(loginData.Consumables, c => c is MotdConsumable m && m.FullScreen);
            // The device script was downloaded, so its claim carries the controller's checksum.
            Assert.NotNull(client.DeviceClaims.UntrustedClaimsToken.Claims["script.firewall-check"]);
            // The pinned CA is stored under the host name localhost, the host this controller
            // serves.
            Assert.Equal(_controller.Context.CaPem, client.Storage.FetchCaCertificate("localhost"));
        }

        [Fact]
        public void SameDnsSettingsAtTheNextSignInRaiseNoChange()
        {
            var client = new ControllerClient();
            var changes = 0;
            client.Api.OnDnsSettingsChanged += () => changes++;
            var loginData = client.SignIn(_controller, "Local", "alice", "alice-pw");
            // A second claims-token update brings the same DNS settings, so the counter must stay
            // at the 1 from sign-in.
            client.Api.UpdateClaimsToken(loginData.IdentityProvider);

            Assert.Equal(1, changes);
            Assert.Equal(new[] { "10.10.0.53" }, client.Api.DnsSettings.DnsServers);
        }

        [Fact]
        public void WrongPasswordShowsTheProviderTextAndLeavesNoTokens()
        {
            var client = new ControllerClient();
            // The refused sign-in must leave no claims token and no VPN certificate behind.
            var e = Assert.Throws<ErrorMessageException>(() => client.SignIn(_controller, "Local", "alice", "nope"));

            Assert.Equal(DisplayMessages.InvalidPassword, e.Message);
            Assert.Null(client.Tokens.ClaimsToken);
            Assert.Null(client.Certificates.VpnCertificate);
        }

        [Fact]
        public void SignInRetriedWithTheNextCaIsRefusedLikeTheFirst()
        {
            using (var controller = StandInController.With(c => { }))
            {
                var client = new ControllerClient();
                var loginData = client.SignIn(controller, "Local", "alice", "alice-pw");
                // The next CA is stored before the rotation, so the client can still trust the
                // controller after it.
                client.Certificates.RetrieveNextCaCertificate(controller.Url, client.Api.CoreApi, client.Tokens.ClaimsToken);
                controller.Context.RotateCa();
                // The restart makes the controller present a server certificate from the rotated
                // CA.
                controller.Restart();
                ((CredentialProvider) loginData.IdentityProvider).Credentials = new Credentials("alice", "nope");

                // The client retries with the stored next CA, and the controller answers with the
                // same refusal as to a first attempt.
                var e = Assert.Throws<ErrorMessageException>(() => client.LoginApi.Login(loginData,
                    new AuthenticationDisplayMessages(loginData.IdentityProvider.AuthenticationFailureMessage)));
                Assert.Equal(DisplayMessages.InvalidPassword, e.Message);
                // Even though the login failed, the next CA is now the client's CA.
                Assert.Equal(controller.Context.CaPem, client.Certificates.CaCertificate);
            }
        }

        [Fact]
        public void FingerprintMismatchIsRefusedAndTheCaIsNotPinned()
        {
            var client = new ControllerClient();
            // 64 hex digits is the length of a SHA-256 fingerprint, but this one does not match
            // the controller's CA.
            var e = Assert.Throws<ErrorMessageException>(() =>
                client.LoginApi.InitializeController(_controller.Url, new string('0', 64), "Local", out _, out _));
            Assert.Equal(DisplayMessages.InvalidCertificateError, e.Message);
            // A refused fingerprint must not pin the CA, and the sign-in below shows the same
            // client can still succeed.
            Assert.Null(client.Storage.FetchCaCertificate("localhost"));

            client.SignIn(_controller, "Local", "alice", "alice-pw");
            Assert.NotNull(client.Tokens.ClaimsToken);
        }

        [Fact]
        public void HostWithoutTheApiIsNotAController()
        {
            var client = new ControllerClient();
            // The host is the controller's own, but the path leads away from the API.
            var url = new ControllerUrl(new Uri(_controller.Context.ControllerUrl + "/portal"));
            var e = Assert.Throws<ErrorMessageException>(() =>
                client.LoginApi.InitializeController(url, _controller.Context.CaFingerprint, "Local", out _, out _));
            Assert.Equal(DisplayMessages.NotAController, e.Message);
        }

        [Fact]
        public void UnknownIdentityProviderIsReported()
        {
            var client = new ControllerClient();
            var e = Assert.Throws<ErrorMessageException>(() =>
                client.LoginApi.InitializeController(_controller.Url, _controller.Context.CaFingerprint, "Nobody", out _, out _));
            Assert.Equal(DisplayMessages.InvalidIdentityProvider, e.Message);
        }

        [Fact]
        public void ControllerOnAnOlderApiIsIncompatible()
        {
            // The older API version is set on a controller of its own, so the shared fixture keeps
            // the current one.
            using (var old = StandInController.With(c => c.ApiVersion = 2))
            {
                var e = Assert.Throws<ErrorMessageException>(() => new ControllerClient().LoginApi.InitializeController(
                    old.Url, old.Context.CaFingerprint, "Local", out _, out _));
                Assert.Equal(DisplayMessages.ApiIncompatibleError, e.Message);
            }
        }

        [Fact]
        public void UserWithoutSitesOrBeyondTheLicenceCannotSignIn()
        {
            // carol has no sites, so no entitlement token can be issued.
            var e = Assert.Throws<ErrorMessageException>(() => new ControllerClient().SignIn(_controller, "Local", "carol", "carol-pw"));
            Assert.Equal(DisplayMessages.NoEntitlementToken, e.Message);

            // A licence limit of 0 leaves no room even for dave, who does have sites.
            using (var full = StandInController.With(c => c.LicenseLimit = 0))
            {
                e = Assert.Throws<ErrorMessageException>(() => new ControllerClient().SignIn(full, "Local", "dave", "dave-pw"));
                Assert.Equal(DisplayMessages.LicenseError, e.Message);
            }
        }

        [Fact]
        public void NewDeviceIsOnBoardedWithTotpOnceThenSignsInDirectly()
        {
            var client = new ControllerClient("device-onboarding");
            // The first sign-in on a new device stops and asks for on-boarding, and the exception
            // names the user.
            var onBoarding = Assert.Throws<OnBoardingOtpException>(() => client.SignIn(_controller, "OnBoarding", "alice", "alice-pw"));
            Assert.Equal("alice", onBoarding.Username);

            var loginData = new LoginData { ControllerUrl = _controller.Url, IdentityProvider = FindProvider(client, "OnBoarding") };
            ((CredentialProvider) loginData.IdentityProvider).Credentials = new Credentials("alice", "alice-pw");
            // A second password login still asks for on-boarding until the OTP step has succeeded.
            Assert.Throws<OnBoardingOtpException>(() => client.LoginApi.Login(loginData, new AuthenticationDisplayMessages("")));
            var seed = Assert.IsType<OtpSeedWithTimeout>(client.LoginApi.InitializeOnBoardingOtpSeed());
            // The seed the controller hands out is the one configured for this provider.
            Assert.Equal("JBFHX9CSUMMI2IFV", seed.Secret);
            loginData.OnBoardingOtpSeed = seed;

            var canceled = false;
            // A wrong code is reported as InvalidOtp; the correct code below, for the current 30 s
            // step, completes the sign-in.
            var wrong = Assert.Throws<ErrorMessageException>(() => client.LoginApi.LoginWithOnBoardingOtp(loginData, "000000", ref canceled));
            Assert.Equal(DisplayMessages.InvalidOtp, wrong.Message);
            client.LoginApi.LoginWithOnBoardingOtp(loginData, Totp.Code(seed.Secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ref canceled);
            Assert.NotNull(client.Certificates.VpnCertificate);

            // The stored cookie spares the second factor on this device.
            client.SignIn(_controller, "OnBoarding", "alice", "alice-pw");
            Assert.Equal("alice", client.Tokens.ClaimsToken.Info.Username);
        }

        [Fact]
        public void RefusedRadiusAnswerAsksForANewChallenge()
        {
            var client = new ControllerClient("device-radius");
            Assert.Throws<OnBoardingOtpException>(() => client.SignIn(_controller, "Radius", "bob", "bob-pw"));
            // The seed here is a RADIUS challenge, and the state must be present for the answer to
            // refer to it.
            var loginData = new LoginData { OnBoardingOtpSeed = client.LoginApi.InitializeOnBoardingOtpSeed() };
            Assert.NotNull(Assert.IsType<RadiusChallenge>(loginData.OnBoardingOtpSeed).State);

            var canceled = false;
            // A refused answer asks for a new challenge and carries the reason text from the
            // server.
            var refused = Assert.Throws<RadiusReinitializeException>(() => client.LoginApi.LoginWithOnBoardingOtp(loginData, "000000", ref canceled));
            Assert.Equal("Second factor not accepted", refused.Reason);
            // A current code for this fixed seed is accepted, and the sign-in completes as bob.
            client.LoginApi.LoginWithOnBoardingOtp(loginData, Totp.Code("KRSXG5CTMVRXEZLU", DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ref canceled);
            Assert.Equal("bob", client.Tokens.ClaimsToken.Info.Username);
        }

        [Fact]
        public void RefusedPushIsAFailedAdditionalAuthentication()
        {
            // bob does not approve pushes.
            var bob = new ControllerClient();
            var bobData = bob.SignIn(_controller, "Local", "bob", "bob-pw");
            var canceled = false;
            // The remedy properties use an empty Guid. Push and SendPassword are both set, so the
            // push path is the one taken.
            var push = Assert.Throws<ErrorMessageException>(() => bob.Api.ValidateOtp(bobData.IdentityProvider,
                new OtpRequestInformation { RemedyProperties = new RemedyProperties("mfa", Guid.Empty, "MFA"), Push = true, SendPassword = true },
                ref canceled));
            Assert.Equal(DisplayMessages.AdditionalAuthenticationFailed, push.Message);
        }

        [Fact]
        public void SamlSignInGoesThroughTheIdentityProvidersPage()
        {
            var client = new ControllerClient();
            client.LoginApi.InitializeController(_controller.Url, _controller.Context.CaFingerprint, "Saml", out var provider, out _);
            var loginData = new LoginData { ControllerUrl = _controller.Url, IdentityProvider = provider };
            var messages = new AuthenticationDisplayMessages(provider.AuthenticationFailureMessage);
            // The first login cannot finish; it redirects to the identity provider's page and
            // keeps that location on the provider.
            var redirect = Assert.Throws<HttpSeeOtherException>(() => client.LoginApi.Login(loginData, messages));
            Assert.Equal(redirect.Location, provider.SeeOtherLocation);

            // The user signs in on that page, which hands back the token URL.
            using (var browser = new HttpClient(new HttpClientHandler
                       { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator }))
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "alice", ["password"] = "alice-pw" });
                // The page is posted like a browser form, with certificate checks off for this
                // plain HttpClient. The returned page holds the token in a URL.
                var page = browser.PostAsync(redirect.Location, form).Result.Content.ReadAsStringAsync().Result;
                ((SamlProvider) provider).SamlToken = Regex.Match(page, "token=([^\"]+)").Groups[1].Value;
            }
            // The second login presents the SAML token instead of being redirected.
            client.LoginApi.Login(loginData, messages);

            Assert.Equal("alice", client.Tokens.ClaimsToken.Info.Username);
            // The token is cleared after use, so a later login cannot present it again.
            Assert.Null(((SamlProvider) provider).SamlToken);
        }

        [Fact]
        public void CertificateSignInWithACertificateTheControllerIssued()
        {
            var holder = new ControllerClient();
            // bob signs in on another client only to obtain a VPN certificate issued by the
            // controller.
            holder.SignIn(_controller, "Local", "bob", "bob-pw");
            var client = new ControllerClient();
            client.LoginApi.InitializeController(_controller.Url, _controller.Context.CaFingerprint, "Certificate", out var provider, out _);
            ((ClientCertificateProvider) provider).SignedData = SignedData.Create(holder.Certificates.VpnCertificate);

            client.LoginApi.Login(new LoginData { ControllerUrl = _controller.Url, IdentityProvider = provider },
                new AuthenticationDisplayMessages(provider.AuthenticationFailureMessage));

            // The controller maps the certificate back to bob.
            Assert.Equal("bob", client.Tokens.ClaimsToken.Info.Username);
        }

        /// <summary>
        /// Looks the provider up by its display name in the controller's list.
        /// </summary>
        private static IdentityProvider FindProvider(ControllerClient client, string name)
        {
            return client.Api.FetchIdentityProviderByDisplayName(name);
        }
    }
}
