using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Resources;
using Stubs.Server;
using Xunit;

namespace Shared.Client.Tests
{
    /// <summary>
    /// The program's own composition (ClientService) with its logic loop running, signed in at the
    /// stand-in controller with its gateways.
    /// </summary>
    public sealed class BusinessLogicTests : IClassFixture<GatewayTests.StandIn>, IDisposable
    {
        private readonly GatewayTests.StandIn _standIn;
        private readonly string _folder = Directory.CreateTempSubdirectory("business-tests").FullName;
        private ClientService _service;
        private Thread _loop;

        public BusinessLogicTests(GatewayTests.StandIn standIn)
        {
            _standIn = standIn;
            // The file is written before Start, so the settings are already in the folder when
            // ClientService is built on it. The short timeouts keep the polling loops below quick.
            File.WriteAllText(Path.Combine(_folder, "settings.json"),
                "{\"TimeoutSettings\": {\"LogicTimeout\": 50, \"ConnectingStatusTimeout\": {\"Seconds\": 0}}}");
            Start(false);
            // ProfileUrl carries the CA fingerprint and the name of the first identity provider in
            // server.json. UseProvider relies on that name being Local.
            Center.SetupLogic.AddProfile(Context.ProfileUrl);
        }

        private void Start(bool autoLogin)
        {
            _service = new ClientService(_folder, 0, new DummyShortcutHandler());
            // The loop runs on its own thread until Center.Shutdown, which is why Dispose and the
            // restart test call Shutdown before Join.
            _loop = new Thread(_service.BusinessLogic.Start);
            _loop.Start();
            // The restart test passes true so the remembered credentials are used without a login
            // prompt.
            Center.Ready(new ReadyParams { AutoLogin = autoLogin });
        }

        /// <summary>
        /// The order matters: Shutdown ends the loop, Join waits for the thread, and only then is
        /// the logic disposed. The wipe test calls this early and then starts a new service, so the
        /// final call from xUnit still has a running loop to stop.
        /// </summary>
        public void Dispose()
        {
            Center.Shutdown();
            _loop.Join();
            _service.BusinessLogic.Dispose();
        }

        private ServerContext Context => _standIn.Controller.Context;

        /// <summary>
        /// This is a plain text replacement. If the profile URL holds no "provider=Local", the same
        /// profile is added again unchanged.
        /// </summary>
        private void UseProvider(string provider) =>
            Center.SetupLogic.AddProfile(Context.ProfileUrl.Replace("provider=Local", "provider=" + provider));

        private T Pending<T>() => WaitFor(() => Center.GetPendingConsumerActions().OfType<T>().FirstOrDefault());

        private void WaitConnected() => WaitFor(() => Center.ConnectionStatus == ConnectionStatus.Connected);

        private ActionCenter Center => _service.ActionCenter;

        /// <summary>
        /// Polls every 50 ms for up to 600 tries (about 30 s), then throws TimeoutException. A
        /// default result counts as not ready yet, so false and null keep it waiting.
        /// </summary>
        private static T WaitFor<T>(Func<T> value)
        {
            for (var i = 0; i < 600; i++)
            {
                var result = value();
                if (!Equals(result, default(T)))
                    return result;
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// With no error given, this matches only an action whose error message is null or has a
        /// null text, so a login still showing an old error is not taken as a fresh one.
        /// </summary>
        private CredentialsLoginAction LoginAction(string error = null) => WaitFor(() => Center.GetPendingConsumerActions()
            .OfType<CredentialsLoginAction>().FirstOrDefault(a => a.ErrorMessage?.Message == error));

        private void SignIn()
        {
            var login = LoginAction();
            login.Submit("alice", "wrong", false);
            // The refused password does not create a new action; the same object comes back
            // carrying the InvalidPassword text.
            Assert.Same(login, LoginAction(DisplayMessages.InvalidPassword));

            // The remember flag is set here, which the RememberMe assertions in the tests below
            // then check.
            login.Submit("alice", "alice-pw", true);
            WaitConnected();
        }

        [Fact]
        public void CredentialsSignInConnectsTheSitesUntilLogout()
        {
            SignIn();
            Assert.Equal(new[] { "Site A", "Site B" }, Center.Sites.Where(site => site.Connected).Select(site => site.Name));
            Assert.Equal("alice", Center.SessionDetails.Username);
            Assert.True(Center.AppSettings.Setup.SelectedProfile.RememberMe);
            // SingleOrDefault also checks that no more than one update notice is pending at a
            // time.
            var update = WaitFor(() => Center.GetPendingConsumerActions().OfType<NewClientUpdateAction>().SingleOrDefault());
            Assert.Equal(_standIn.Controller.Context.Config.ClientUpdateUrl, update.UpdateLink);

            Center.RemoveRequest(update);
            // Assigning the authorization data to itself is expected to raise the update notice
            // again, even though it was just removed.
            _service.TokenProvider.AuthorizationData = _service.TokenProvider.AuthorizationData;
            WaitFor(() => Center.GetPendingConsumerActions().OfType<NewClientUpdateAction>().SingleOrDefault());

            // After logout the login prompt returns, the sites and username are cleared, and
            // RememberMe is turned off.
            Center.Logout();
            LoginAction();
            Assert.Empty(Center.Sites);
            Assert.Null(Center.SessionDetails.Username);
            Assert.False(Center.AppSettings.Setup.SelectedProfile.RememberMe);
        }

        [Fact]
        public void IdleUserIsSignedOutAndToldAtTheNextLogin()
        {
            SignIn();
            // Setting the last activity far in the past makes the next logic pass treat the user
            // as idle.
            _service.EmpowerActionCenter.LastUserActivity = new Time(-1e6);

            LoginAction(I18NHelper.Localize("Warning.SignOutAfterIdle"));
            // Unlike an explicit logout, the idle sign-out keeps RememberMe set.
            Assert.True(Center.AppSettings.Setup.SelectedProfile.RememberMe);
        }

        [Fact]
        public void RememberedCredentialsSignInAgainAtTheNextStart()
        {
            SignIn();
            // These three calls mirror Dispose, so the next Start builds a new service on the same
            // folder with its stored credentials.
            Center.Shutdown();
            _loop.Join();
            _service.BusinessLogic.Dispose();

            Start(true);
            WaitConnected();
        }

        [Fact]
        public void SamlSignInOpensThePageAgainAfterARefusedTokenAndContinuesWithAGoodOne()
        {
            var pages = 0;
            // Each shortcut launch is counted as one opening of the SAML page.
            Center.OnAppShortcutLaunched += (_, _, _) => pages++;
            UseProvider("Saml");
            var saml = Pending<SamlLoginAction>();
            saml.SubmitWithLinks(false);
            WaitFor(() => saml.LoginInProgress);

            Center.SetupLogic.AddProfile("sdp://saml?token=garbled");
            WaitFor(() => saml.ErrorMessage != null && !saml.LoginInProgress);
            saml.SubmitWithLinks(false);
            // The second submit has to open the page again, so the count reaches 2.
            WaitFor(() => pages == 2);

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = Context.SignToken(new JsonObject { ["jti"] = "saml-test", ["sub"] = "alice", ["saml"] = true, ["iat"] = now, ["exp"] = now + 60 });
            Center.SetupLogic.AddProfile("sdp://saml?token=" + token);
            WaitConnected();
        }

        [Fact]
        public void WipeLeavesNoDataAndTheNextStartShowsTheSetup()
        {
            SignIn();
            // Disposing first stops the service so that it no longer uses the folder while the
            // wipe runs.
            Dispose();

            // The wipe runs through the program's entry point on the same folder and has to report
            // exit code 0.
            Assert.Equal(0, Program.Main(new[] { _folder, "--wipe" }));
            Assert.Empty(Directory.GetFiles(_folder));
            Start(false);
            // With every file gone, a new service has no profile and shows the setup view.
            Assert.Equal(ModelViewType.Setup, _service.EmpowerActionCenter.GetModel(null).View);
        }

        [Fact]
        public void NewDeviceIsOnBoardedWithTheOneTimePassword()
        {
            UseProvider("OnBoarding");
            Pending<CredentialsLoginAction>().Submit("bob", "bob-pw", false);
            var otp = Pending<OnBoardingOtpAction>();
            otp.Otp = "000000";
            otp.SubmitWithLinks(false);
            WaitFor(() => otp.ExtraErrorMessage);

            // The code is computed from bob's seed in server.json at the current time. Totp.Verify
            // also accepts the neighbouring 30 s steps.
            otp.Otp = Totp.Code(Context.Config.FindUser("bob").TotpSeed, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            otp.SubmitWithLinks(false);
            WaitConnected();
        }

        [Fact]
        public void StoredCertificateSignsIn()
        {
            SignIn();
            Center.Logout(null, false);
            LoginAction();
            UseProvider("Certificate");
            // The test waits until exactly one certificate is offered and then selects that one by
            // its Id.
            var login = WaitFor(() => Center.GetPendingConsumerActions().OfType<CertificateLoginAction>().FirstOrDefault(a => a.Certificates.Count == 1));
            login.SetCertificateThumbprint(login.Certificates[0].Id);
            login.SubmitWithLinks(false);
            WaitConnected();
        }
    }
}
