/*
 * Tests the user-action lifecycle logic. Remedies and notices are passed to Consume, and Process
 * turns them into actions pending in a shared ActionCenter. Each test answers those actions by
 * setting their fields and calling Submit, then calls Process again so the answer is handled.
 * Tests that need a controller sign in against the StandInController class fixture and give the
 * client's Api to the factory. The controller then checks each answer, and an accepted answer
 * shows up as the remedy's claim suffix in the client's claims token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Profile;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Http.Exceptions;
using Stubs.Server;
using Xunit;

namespace Shared.Client.Tests.Ui
{
    public class UserActionLifeCycleTests : IClassFixture<StandInController>
    {
        private static readonly Guid LocalProvider = new Guid("7b0d6a4e-0c1f-4a56-9d0b-1e2f3a4b5c01");
        private static readonly Guid TotpProvider = new Guid("7b0d6a4e-0c1f-4a56-9d0b-1e2f3a4b5c02");
        private static readonly Guid PushProvider = new Guid("7b0d6a4e-0c1f-4a56-9d0b-1e2f3a4b5c05");

        private readonly ActionCenter _center = new ActionCenter(new DummyShortcutHandler(), ClientType.Desktop);
        private readonly StandInController _controller;

        public UserActionLifeCycleTests(StandInController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Builds the logic with a null Api, so it is only used for notices that need no controller
        /// answer; the provider defaults to one named "Local".
        /// </summary>
        private UserActionLifeCycleLogic Create(IdentityProvider provider = null)
        {
            return new UserActionLogicFactory(_center, null).Create(provider ?? new IdentityProvider { Name = "Local" });
        }

        /// <summary>
        /// The lifecycle of alice signed in at the stand-in, answering through the real ControllerApi.
        /// </summary>
        private UserActionLifeCycleLogic SignedIn(out ControllerClient client, out LoginData loginData)
        {
            client = new ControllerClient();
            loginData = client.SignIn(_controller, "Local", "alice", "alice-pw");
            // Passing client.Api lets submitted answers reach the controller under the session
            // that was just signed in.
            return new UserActionLogicFactory(_center, client.Api).Create(loginData.IdentityProvider);
        }

        private static RemedyProperties Remedy(string claimSuffix, Guid providerId)
        {
            return new RemedyProperties(claimSuffix, providerId, "Stand-in");
        }

        /// <summary>
        /// Reads the center again on every use, so each read reflects the most recent Process.
        /// </summary>
        private List<IAction> Pending => _center.GetPendingConsumerActions();

        [Fact]
        public void NoticesAreShownAndLeaveWhenAnswered()
        {
            var logic = Create();
            // Four notices come in one batch, then a display message, then a second client update;
            // five pending actions means the second update replaces the first rather than adding a
            // sixth.
            logic.Consume(new List<IConsumable>
            {
                new MotdConsumable("Welcome"),
                new PasswordWarningConsumable("Password expires", "2027-01-01"),
                new UnsupportedShortcutConsumable("app://report"),
                new UpdateClientConsumable(new UpdateClientResult { UpdateLink = "https://u/1" })
            }, null);
            logic.Consume(new RemedyDisplayMessage("Maintenance tonight", "display-1"));
            logic.Process();
            logic.Consume(new UpdateClientConsumable(new UpdateClientResult { UpdateLink = "https://u/2" }));
            logic.Process();

            Assert.Equal(5, Pending.Count);
            Assert.Equal("https://u/2", Assert.Single(Pending.OfType<NewClientUpdateAction>()).UpdateLink);
            // The message of the day is also registered in UserActionToId under a fixed id.
            Assert.Same(Pending.OfType<MessageOfTheDayAction>().Single(), _center.UserActionToId.GetObject("message-of-the-day"));

            var update = Pending.OfType<NewClientUpdateAction>().Single();
            // The message of the day is removed through the center rather than submitted; the rest
            // are submitted, and a single Process clears them all.
            _center.RemoveRequest(Pending.OfType<MessageOfTheDayAction>().Single());
            Pending.ForEach(action => action.Submit());
            logic.Process();

            Assert.Empty(Pending);
            Assert.True(update.IsInformed);
        }

        [Fact]
        public void OtpCodeIsCheckedByTheControllerAndAWrongCodeIsShown()
        {
            var logic = SignedIn(out var client, out _);
            logic.Consume(new RemedyOtp("Enter your code", Remedy("mfa", TotpProvider), "otp-1"));
            // The same remedy with the same id arrives twice but yields a single action.
            logic.Consume(new RemedyOtp("Enter your code", Remedy("mfa", TotpProvider), "otp-1"));
            logic.Process();
            var otp = Assert.IsType<OtpAction>(Assert.Single(Pending));
            // The secret checked here is the one later passed to Totp.Code to build a valid code.
            Assert.Equal(("mfaCode", "JBFHX9CSUMMI2IFV"), (otp.Type, otp.Secret));

            // A wrong code keeps the action waiting for input, with the generic InvalidOtp text as
            // its message and the controller's own text as the extra message.
            otp.Otp = "000000";
            otp.Submit();
            logic.Process();
            Assert.Equal(ActionState.WaitingForInput, otp.State);
            Assert.Equal(DisplayMessages.InvalidOtp, otp.ErrorMessage.Message);
            Assert.Equal("Invalid one-time password", otp.ExtraErrorMessage.Message);

            // The code is computed from the secret at the current time; afterwards the claims hold
            // exactly the remedy's suffix.
            otp.Otp = Totp.Code(otp.Secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            otp.Submit();
            logic.Process();
            Assert.Empty(Pending);
            Assert.Equal(new[] { "mfa" }, client.Tokens.ClaimsToken.Info.Claims);
        }

        [Fact]
        public void PushIsAwaitedInTheBackground()
        {
            var logic = SignedIn(out var client, out _);
            logic.Consume(new RemedyOtp("Approve on your phone", Remedy("push", PushProvider), "push-1"));
            logic.Process();
            var otp = (OtpAction)Assert.Single(Pending);
            // A push remedy gives an action of type "mfaPush" with a 60-second timeout instead of
            // a code field.
            Assert.Equal(("mfaPush", 60), (otp.Type, otp.Timeout));

            otp.Submit();
            logic.Process();
            // Submitting starts a PushOtpTask in the background; the test waits up to 10000 ms for
            // it, and another Process is needed to collect its result and drop the action.
            var task = Assert.IsType<PushOtpTask>(otp.PushTask);
            Assert.True(SpinWait.SpinUntil(() => task.Completed, 10000));
            logic.Process();
            Assert.Empty(Pending);
            Assert.Contains("push", client.Tokens.ClaimsToken.Info.Claims);
        }

        [Fact]
        public void PasswordAndReasonAreSentToTheController()
        {
            var logic = SignedIn(out var client, out _);
            logic.Consume(new RemedyEnterPassword("Enter your password", Remedy("pw", LocalProvider), "password-1"));
            // The reason remedy uses an empty provider id and is answered in the same round as the
            // password.
            logic.Consume(new RemedyReason("Why do you connect?", Remedy("why", Guid.Empty), "reason-1"));
            logic.Process();
            var password = Pending.OfType<EnterPasswordCredentialsAction>().Single();
            var reason = Pending.OfType<ReasonAction>().Single();

            password.Password = "wrong";
            password.Submit();
            reason.Reason = "Maintenance";
            reason.Submit();
            // One Process handles both answers independently: the wrong password leaves only that
            // action pending, while the reason is accepted and its claim is granted.
            logic.Process();
            Assert.Equal(DisplayMessages.InvalidPassword, password.ErrorMessage.Message);
            Assert.Same(password, Assert.Single(Pending));
            Assert.Contains("why", client.Tokens.ClaimsToken.Info.Claims);

            password.Password = "alice-pw";
            password.Submit();
            logic.Process();
            Assert.Empty(Pending);
            Assert.Contains("pw", client.Tokens.ClaimsToken.Info.Claims);
        }

        [Fact]
        public void RenewalAsksThePasswordUntilTheControllerTakesIt()
        {
            var logic = SignedIn(out var client, out var loginData);
            var provider = (CredentialProvider)loginData.IdentityProvider;
            // A null password leaves nothing to renew with, so the renewal must ask the user.
            provider.Credentials = new Credentials("alice", null);
            var controllerLogic = new ControllerLogicFactory(false, client.Api, client.Tokens, client.Certificates)
                .Create(loginData, logic);
            // Marking the claims token expired makes the controller logic start a renewal.
            client.Tokens.ClaimsTokenValidity = TokenValidity.Expired;
            // User logic runs before and after the controller logic, so actions raised or answered
            // by the controller are reflected within the same tick.
            void Tick()
            {
                logic.Process();
                controllerLogic.Process(Time.GetTimeInSecondsSinceStart());
                logic.Process();
            }

            // Two ticks are needed before the renewal action appears, and again before a wrong
            // password's error shows.
            Tick();
            Tick();
            var renewal = Assert.IsType<RenewCredentialsAction>(Assert.Single(Pending));
            renewal.Password = "wrong";
            renewal.Submit();
            Tick();
            Tick();
            Assert.Same(renewal, Assert.Single(Pending));
            Assert.Equal(DisplayMessages.InvalidPassword, renewal.ErrorMessage.Message);

            renewal.Password = "alice-pw";
            renewal.Submit();
            Tick();
            Assert.Empty(Pending);
            // The accepted password is written back into the provider's credentials, and the token
            // becomes valid again.
            Assert.Equal("alice-pw", provider.Credentials.Password);
            Assert.Equal(TokenValidity.Valid, client.Tokens.ClaimsTokenValidity);

            logic.Consume(new MotdConsumable("Bye"));
            logic.Process();
            // A notice still pending at Dispose does not remain in the center.
            logic.Dispose();
            Assert.Empty(Pending);
        }

        [Fact]
        public void SamlPasswordPromptWaitsForTheTokenOfTheIdentityProvidersPage()
        {
            var client = new ControllerClient();
            client.LoginApi.InitializeController(_controller.Url, _controller.Context.CaFingerprint, "Saml", out var provider, out _);
            var loginData = new LoginData { ControllerUrl = _controller.Url, IdentityProvider = provider };
            // Logging in to the SAML provider without a token throws HttpSeeOtherException; the
            // provider's SeeOtherLocation is later expected as the launched shortcut.
            Assert.Throws<HttpSeeOtherException>(() => client.LoginApi.Login(loginData, new AuthenticationDisplayMessages("")));
            string SamlToken() => _controller.Context.SignToken(new JsonObject
                { ["jti"] = Guid.NewGuid().ToString(), ["sub"] = "alice", ["saml"] = true, ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 });
            ((SamlProvider) provider).SamlToken = SamlToken();
            client.LoginApi.Login(loginData, new AuthenticationDisplayMessages(""));

            // The setup logic gets its own temporary directory, because adding a profile later
            // goes through it.
            _center.SetupLogic = new SetupLogic(Directory.CreateTempSubdirectory("saml").FullName);
            string launched = null;
            _center.OnAppShortcutLaunched += (uri, source, handled) => launched = uri;
            var logic = new UserActionLogicFactory(_center, client.Api).Create(provider);
            logic.Consume(new RemedyEnterPassword("Sign in again", Remedy("saml", provider.Id), "saml-1"));
            logic.Process();
            // Submitting the SAML prompt launches the identity provider's page as an app shortcut
            // instead of checking a password, and the action stays pending.
            Pending.Single().Submit();
            logic.Process();
            Assert.Equal(provider.SeeOtherLocation, launched);
            Assert.Single(Pending);

            // A profile URI carrying a signed token completes the waiting prompt on the next
            // Process and grants the "saml" claim.
            _center.SetupLogic.AddProfile("sdp://saml?token=" + SamlToken());
            logic.Process();
            Assert.Empty(Pending);
            Assert.Contains("saml", client.Tokens.ClaimsToken.Info.Claims);
        }
    }
}
