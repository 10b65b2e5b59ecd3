using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Xunit;

namespace Shared.Client.Tests.Ui
{
    public class UserActionLifeCycleTests
    {
        private readonly ActionCenter _center = new ActionCenter(new DummyShortcutHandler(), ClientType.Desktop);
        private readonly FakeController _controller = new FakeController();
        private readonly RemedyProperties _properties = new RemedyProperties("otp", Guid.NewGuid(), "Second factor");

        private UserActionLifeCycleLogic Create(IdentityProvider provider = null)
        {
            return new UserActionLogicFactory(_center, _controller).Create(provider ?? new IdentityProvider { Name = "local" });
        }

        private List<IAction> Pending => _center.GetPendingConsumerActions();

        [Fact]
        public void NoticesAreShownAndLeaveWhenAnswered()
        {
            var logic = Create();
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
            Assert.Same(Pending.OfType<MessageOfTheDayAction>().Single(), _center.UserActionToId.GetObject("message-of-the-day"));

            var update = Pending.OfType<NewClientUpdateAction>().Single();
            _center.RemoveRequest(Pending.OfType<MessageOfTheDayAction>().Single());
            Pending.ForEach(action => action.Submit());
            logic.Process();

            Assert.Empty(Pending);
            Assert.True(update.IsInformed);
        }

        [Fact]
        public void OtpCodeIsCheckedByTheControllerAndAWrongCodeIsShown()
        {
            _controller.Seed = new OtpSeedWithTimeout();
            var logic = Create();
            logic.Consume(new RemedyOtp("Enter your code", _properties, "otp-1"));
            logic.Consume(new RemedyOtp("Enter your code", _properties, "otp-1"));
            logic.Process();
            var otp = Assert.IsType<OtpAction>(Assert.Single(Pending));
            Assert.Equal("mfaCode", otp.Type);

            otp.Otp = "000000";
            otp.Submit();
            logic.Process();
            Assert.Equal(ActionState.WaitingForInput, otp.State);
            Assert.Equal("Invalid code", otp.ErrorMessage.Message);
            Assert.Equal("rejected", otp.ExtraErrorMessage.Message);

            otp.Otp = "123456";
            otp.Submit();
            logic.Process();
            Assert.Empty(Pending);
            Assert.Equal("otp", _controller.Otps.Last().RemedyProperties.ClaimSuffix);
        }

        [Fact]
        public void PushIsAwaitedInTheBackground()
        {
            _controller.Seed = new PushOtp { SendPassword = true, Timeout = 60 };
            _controller.Approval = new ManualResetEventSlim();
            var logic = Create();
            logic.Consume(new RemedyOtp("Approve on your phone", _properties, "push-1"));
            logic.Process();
            var otp = (OtpAction)Assert.Single(Pending);
            Assert.Equal(("mfaPush", 60), (otp.Type, otp.Timeout));

            otp.Submit();
            logic.Process();
            Assert.NotNull(otp.PushTask);
            var task = otp.PushTask;
            logic.Process();
            Assert.Single(Pending);

            _controller.Approval.Set();
            SpinWait.SpinUntil(() => task.Completed, 5000);
            logic.Process();
            Assert.Empty(Pending);
            Assert.True(_controller.Otps.Single().Push);
        }

        [Fact]
        public void PasswordAndReasonAreSentToTheController()
        {
            var logic = Create();
            logic.Consume(new RemedyEnterPassword("Enter your password", _properties, "password-1"));
            logic.Consume(new RemedyReason("Why do you connect?", new RemedyProperties("reason", Guid.Empty, "Reason"), "reason-1"));
            logic.Process();
            var password = Pending.OfType<EnterPasswordCredentialsAction>().Single();
            var reason = Pending.OfType<ReasonAction>().Single();

            password.Password = "wrong";
            password.Submit();
            reason.Reason = "Maintenance";
            reason.Submit();
            logic.Process();

            Assert.Equal("Invalid password", password.ErrorMessage.Message);
            Assert.Same(password, Assert.Single(Pending));
            Assert.Equal(("reason", "Maintenance"), (_controller.Passwords.Last().RemedyProperties.ClaimSuffix, _controller.Passwords.Last().Reason));

            password.Password = "secret";
            password.Submit();
            logic.Process();
            Assert.Empty(Pending);
        }

        [Fact]
        public void RenewalCallsBackAndClosesOnTheControllerResult()
        {
            var provider = new CredentialProvider { Name = "local", Credentials = new Credentials("alice", "old") };
            var logic = Create(provider);
            var renewed = 0;
            logic.Consume(new TokenRenewalConsumable(() => renewed++));
            logic.Process();
            var renewal = Assert.IsType<RenewCredentialsAction>(Assert.Single(Pending));

            renewal.Password = "new";
            renewal.Submit();
            logic.Process();
            Assert.Equal((1, "new"), (renewed, provider.Credentials.Password));

            logic.TokenRenewalResult(new ErrorMessage("Authentication failed"));
            logic.Consume(new TokenRenewalConsumable(() => renewed++));
            logic.Process();
            Assert.Same(renewal, Assert.Single(Pending));
            Assert.Equal("Authentication failed", renewal.ErrorMessage.Message);

            renewal.Submit();
            logic.Process();
            logic.TokenRenewalResult(null);
            Assert.Equal(2, renewed);
            Assert.Empty(Pending);

            logic.Consume(new MotdConsumable("Bye"));
            logic.Process();
            logic.Dispose();
            Assert.Empty(Pending);
        }

        /// <summary>
        /// Answers as the controller would: code 123456, password "secret", any reason; a push waits for Approval.
        /// </summary>
        private class FakeController : IRemedyActionHandler
        {
            public IOtpSeed Seed;
            public ManualResetEventSlim Approval;
            public readonly List<OtpRequestInformation> Otps = new List<OtpRequestInformation>();
            public readonly List<EnterPasswordInfo> Passwords = new List<EnterPasswordInfo>();

            public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
            {
                otpSeed = Seed;
                return true;
            }

            public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
            {
                Otps.Add(info);
                if (info.Push)
                {
                    Approval.Wait();
                }
                else if (info.Otp != "123456")
                {
                    throw new ErrorMessageException("Invalid code", "rejected");
                }
            }

            public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
            {
                Passwords.Add(info);
                errorMessage = info.Reason != null || info.Password == "secret" ? null : new ErrorMessage("Invalid password");
                return errorMessage == null;
            }
        }
    }
}
