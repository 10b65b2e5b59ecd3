using System;
using System.IO;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Resources;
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
        private readonly ClientService _service;
        private readonly Thread _loop;

        public BusinessLogicTests(GatewayTests.StandIn standIn)
        {
            _standIn = standIn;
            var folder = Directory.CreateTempSubdirectory("business-tests").FullName;
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                "{\"TimeoutSettings\": {\"LogicTimeout\": 50, \"ConnectingStatusTimeout\": {\"Seconds\": 0}}}");
            _service = new ClientService(folder, 0);
            _loop = new Thread(_service.BusinessLogic.Start);
            _loop.Start();
            _service.ActionCenter.Ready(new ReadyParams { AutoLogin = false });
            _service.ActionCenter.SetupLogic.AddProfile(standIn.Controller.Context.ProfileUrl);
        }

        public void Dispose()
        {
            _service.ActionCenter.Shutdown();
            _loop.Join();
            _service.BusinessLogic.Dispose();
        }

        private ActionCenter Center => _service.ActionCenter;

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

        private CredentialsLoginAction LoginAction(string error = null) => WaitFor(() => Center.GetPendingConsumerActions()
            .OfType<CredentialsLoginAction>().FirstOrDefault(a => a.ErrorMessage?.Message == error));

        private void SignIn()
        {
            var login = LoginAction();
            login.Submit("alice", "wrong", false);
            Assert.Same(login, LoginAction(DisplayMessages.InvalidPassword));

            login.Submit("alice", "alice-pw", true);
            WaitFor(() => Center.ConnectionStatus == ConnectionStatus.Connected);
        }

        [Fact]
        public void CredentialsSignInConnectsTheSitesUntilLogout()
        {
            SignIn();
            Assert.Equal(new[] { "Site A", "Site B" }, Center.Sites.Where(site => site.Connected).Select(site => site.Name));
            Assert.Equal("alice", Center.SessionDetails.Username);
            Assert.True(Center.AppSettings.Setup.SelectedProfile.RememberMe);
            var update = WaitFor(() => Center.GetPendingConsumerActions().OfType<NewClientUpdateAction>().SingleOrDefault());
            Assert.Equal(_standIn.Controller.Context.Config.ClientUpdateUrl, update.UpdateLink);

            Center.RemoveRequest(update);
            _service.TokenProvider.AuthorizationData = _service.TokenProvider.AuthorizationData;
            WaitFor(() => Center.GetPendingConsumerActions().OfType<NewClientUpdateAction>().SingleOrDefault());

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
            _service.EmpowerActionCenter.LastUserActivity = new Time(-1e6);

            LoginAction(I18NHelper.Localize("Warning.SignOutAfterIdle"));
            Assert.True(Center.AppSettings.Setup.SelectedProfile.RememberMe);
        }
    }
}
