/*
 * Drives the UI API end to end. Each test opens one or more UiClient JSON-RPC connections over
 * loopback TCP to the listener of a ClientService built in a fresh temp folder, calls named
 * methods, and checks the outcome in one of four places: the ActionCenter, its pending actions,
 * the stored settings, or the list of events recorded from the ActionCenter. The constructor
 * attaches the recorders before starting the listener. Dispose stops the listener and deletes the
 * folder, so each test instance begins with no events and an unused settings folder. MemberData
 * tables pair each sign-in or prompt method with its arguments, a pending action and a check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using StreamJsonRpc;
using Xunit;

namespace Shared.Client.Tests
{
    /// <summary>
    /// Drives the UI API as a UI does: JSON-RPC over the loopback UI connection of the program's composition (its
    /// business logic is built but not run, so each call's effect is seen on the ActionCenter and the settings).
    /// </summary>
    public class EmpowerRpcServiceTests : IDisposable
    {
        /// <summary>
        /// Shared profile URL. Its name value, Office, is what validateUrl reports, and setMimeUrl
        /// replaces it with Home to add a second profile.
        /// </summary>
        private const string ProfileUrl = "sdp://127.0.0.1:8443/?fingerprint=AB%3ACD&provider=local&name=Office";

        /// <summary>
        /// A new folder per test instance, handed to ClientService and read again through
        /// SettingsManager to see what was stored.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly ActionCenter _actionCenter;
        private readonly UiConnectionListener _listener;
        /// <summary>
        /// ActionCenter events as short strings in arrival order; tests compare the whole sequence,
        /// so an extra, missing or reordered event fails them.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        public EmpowerRpcServiceTests()
        {
            var service = new ClientService(_folder, 0, new DummyShortcutHandler());
            _actionCenter = service.ActionCenter;
            _listener = service.UiConnection;
            // Handlers are attached before the listener starts, so no call made over a connection
            // can raise an event that goes unrecorded.
            _actionCenter.OnReady += p => _events.Add($"ready {p.AutoLogin}");
            // Only the first OnLogout argument is kept; it is what tells a logout call (True)
            // apart from disconnect and quit (False).
            _actionCenter.OnLogout += (remove, _) => _events.Add($"logout {remove}");
            _actionCenter.OnShutdown += () => _events.Add("shutdown");
            _actionCenter.OnLocaleInvoked += l => _events.Add($"locale {l}");
            _actionCenter.OnAppTriggered += id => _events.Add($"app {id}");
            _actionCenter.OnAppCanceled += () => _events.Add("app canceled");
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Dispose();
            // The folder may not exist if nothing was written to it; the recursive delete removes
            // whatever the service stored.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public async Task SessionCallsReachTheActionCenter()
        {
            using var ui = Connect();
            await ui.Rpc.InvokeAsync("ready", false);
            await ui.Rpc.InvokeAsync("logout");
            await ui.Rpc.InvokeAsync("disconnect");
            await ui.Rpc.InvokeAsync("quit");
            // Traced mapping: ready false gives "ready False", logout gives a logout with True,
            // disconnect a logout with False, and quit a logout with False followed by shutdown.
            Assert.Equal(new[] { "ready False", "logout True", "logout False", "logout False", "shutdown" }, _events);
        }

        [Fact]
        public async Task SettingsAndAppsReachTheActionCenter()
        {
            using var ui = Connect();
            await ui.Rpc.InvokeAsync<JToken>("setAutoStart", true);
            await ui.Rpc.InvokeAsync<JToken>("setAutoSaml", true);
            await ui.Rpc.InvokeAsync<JToken>("setDisplayName", "Laptop");
            await ui.Rpc.InvokeAsync<JToken>("setLocale", "en-GB");
            await ui.Rpc.InvokeAsync<JToken>("appTriggered", "app-1");
            await ui.Rpc.InvokeAsync<JToken>("appCanceled", "app-1");
            // A new SettingsManager over the same folder reads the stored values, so the check
            // covers what reached the folder and not only the live settings.
            var stored = new SettingsManager(_folder);
            Assert.True(stored.AutoStart && stored.AutoSaml);
            Assert.Equal("Laptop", _actionCenter.AppSettings.Setup.DisplayName);
            // setAutoStart, setAutoSaml and setDisplayName raise none of the recorded events, so
            // only the locale and the two app calls appear.
            Assert.Equal(new[] { "locale en-GB", "app app-1", "app canceled" }, _events);
        }

        [Fact]
        public async Task ProfilesAreAddedSelectedAndRemovedAndTheViewFollows()
        {
            using var ui = Connect();
            // With no profile stored yet, the pushed state is expected to show the Setup view.
            await ui.WaitForState(s => s["view"].ToString() == "Setup");
            // validateUrl parses the URL and returns the profile's Name without creating the
            // setup, which the next assertion confirms.
            Assert.Equal("Office", (await ui.Rpc.InvokeAsync<JToken>("validateUrl", ProfileUrl))["Name"].ToString());
            Assert.False(_actionCenter.AppSettings.Setup.Created);
            // An unparsable URL comes back as a result object carrying a Message, not as an RPC
            // exception.
            Assert.NotNull((await ui.Rpc.InvokeAsync<JToken>("validateUrl", "http://nothing"))["Message"]);

            // setProvidedUrl and setMimeUrl each add a profile, Office and then Home, and
            // setProfile selects one; only then does the pushed view move from Setup to Login.
            await ui.Rpc.InvokeAsync<JToken>("setProvidedUrl", ProfileUrl);
            await ui.Rpc.InvokeAsync<JToken>("setMimeUrl", ProfileUrl.Replace("Office", "Home"));
            await ui.Rpc.InvokeAsync<JToken>("setProfile", "Office");
            Assert.Equal("Office", _actionCenter.AppSettings.Setup.SelectedProfile.Name);
            await ui.WaitForState(s => s["view"].ToString() == "Login");

            await ui.Rpc.InvokeAsync<JToken>("removeProfile", "Office");
            Assert.Equal(new[] { "Home" }, _actionCenter.AppSettings.Setup.Profiles.Select(p => p.Name));
            // Selecting a profile that was removed also returns a Message result rather than
            // throwing.
            Assert.NotNull((await ui.Rpc.InvokeAsync<JToken>("setProfile", "Office"))["Message"]);
        }

        /// <summary>
        /// Each row holds the RPC method, its positional arguments, the login action made pending
        /// before the call, and a check on the fields the call must fill. For example,
        /// loginCredentials with ann, pw, true, false must leave Username ann and RememberMe set.
        /// </summary>
        public static IEnumerable<object[]> SignIns => new[]
        {
            new object[] { "loginCredentials", new object[] { "ann", "pw", true, false }, new CredentialsLoginAction(),
                (Func<LoginAction, bool>)(a => ((CredentialsLoginAction)a).Username == "ann" && ((CredentialsLoginAction)a).RememberMe) },
            new object[] { "loginSaml", new object[0], new SamlLoginAction(), (Func<LoginAction, bool>)(a => true) },
            new object[] { "loginCertificate", new object[] { "t1" }, new CertificateLoginAction(),
                (Func<LoginAction, bool>)(a => true) },
            new object[] { "loginMfaCode", new object[] { "123456" }, new OnBoardingOtpAction(),
                (Func<LoginAction, bool>)(a => ((OnBoardingOtpAction)a).Otp == "123456") },
            new object[] { "loginMfaFido2", new object[0], new OnBoardingOtpAction(), (Func<LoginAction, bool>)(a => true) },
            new object[] { "loginMfaFido2Pin", new object[] { "42" }, new OnBoardingOtpAction(),
                (Func<LoginAction, bool>)(a => ((OnBoardingOtpAction)a).Fido2Pin == "42") },
            new object[] { "loginMfaPush", new object[0], new OnBoardingOtpAction(),
                (Func<LoginAction, bool>)(a => ((OnBoardingOtpAction)a).WaitingPush) },
        };

        [Theory]
        [MemberData(nameof(SignIns))]
        public async Task SignInsSubmitThePendingLoginAction(string method, object[] args, LoginAction action, Func<LoginAction, bool> check)
        {
            using var ui = Connect();
            _actionCenter.RequestNewInput(action);
            // InvokeWithCancellationAsync sends the array as positional parameters; success is the
            // JSON true returned by the service, compared as an object.
            Assert.Equal(true, await ui.Rpc.InvokeWithCancellationAsync<object>(method, args, CancellationToken.None));
            // A sign-in call submits the pending action and leaves it Processing, because the
            // outcome of the login is not known yet.
            Assert.Equal(ActionState.Submitted, action.State);
            Assert.True(action.Processing && check(action));
        }

        [Fact]
        public async Task CancelLoginCancelsThePendingStepAndAMissingActionIsAnError()
        {
            using var ui = Connect();
            // With no login action pending, loginSaml returns a Message result.
            Assert.NotNull((await ui.Rpc.InvokeAsync<JToken>("loginSaml"))["Message"]);
            var action = new OnBoardingOtpAction();
            _actionCenter.RequestNewInput(action);
            await ui.Rpc.InvokeAsync<JToken>("cancelLogin");
            Assert.Equal(ActionState.Cancelled, action.State);
        }

        /// <summary>
        /// One remedy shared by the OTP and password prompts below.
        /// </summary>
        private static readonly RemedyProperties Remedy = new RemedyProperties("otp", Guid.Empty, "Gateway");

        /// <summary>
        /// Rows built by Prompt. One-of-a-kind prompts are answered by a fixed id such as
        /// message-of-the-day or renew-credentials, and the others by the id passed to the action's
        /// constructor (m1, r1, o1, p1).
        /// </summary>
        public static IEnumerable<object[]> Prompts => new[]
        {
            Prompt("respondMotd", new MessageOfTheDayAction("hi"), ActionState.Done, "message-of-the-day"),
            Prompt("respondUnsupportedShortcut", new UnsupportedShortcutAction("x://y"), ActionState.Done, "unsupported-shortcut"),
            Prompt("respondMessage", new DisplayMessageAction("m1", "hi"), ActionState.Done, "m1"),
            Prompt("respondReason", new ReasonAction("r1", "reason", "why?", "gw"), ActionState.Submitted, "r1", "because",
                a => ((ReasonAction)a).Reason == "because"),
            Prompt("respondRenewCredentials", new RenewCredentialsAction("ann"), ActionState.Submitted, "renew-credentials", "pw",
                a => ((RenewCredentialsAction)a).Password == "pw"),
            Prompt("respondRenewCertificate", new RenewCertificateAction("ann"), ActionState.Submitted, "renew-certificate"),
            Prompt("respondRenewSaml", new RenewSamlTokenAction("ann"), ActionState.Submitted, "renew-saml"),
            Prompt("respondMfaCode", new OtpAction("o1", "code?", Remedy), ActionState.Submitted, "o1", "123456",
                a => ((OtpAction)a).Otp == "123456"),
            Prompt("respondMfaFido2", new OtpAction("o1", "key?", Remedy), ActionState.Submitted, "o1"),
            Prompt("respondMfaFido2Pin", new OtpAction("o1", "pin?", Remedy), ActionState.Submitted, "o1", "42",
                a => ((OtpAction)a).Fido2Pin == "42"),
            Prompt("respondMfaPush", new OtpAction("o1", "push?", Remedy), ActionState.Submitted, "o1"),
            Prompt("respondEnterPassword", new EnterPasswordCredentialsAction("p1", "password?", Remedy), ActionState.Submitted, "p1", "pw",
                a => ((EnterPasswordCredentialsAction)a).Password == "pw"),
            Prompt("respondEnterPasswordCertificate", new EnterPasswordCertificateAction("p1", "sign?", Remedy, () => null),
                ActionState.Submitted, "p1"),
            Prompt("respondEnterPasswordSaml", new EnterPasswordSamlAction("p1", "idp", "saml?", Remedy), ActionState.Submitted, "p1"),
            Prompt("respondClientUpdate", new NewClientUpdateAction(), ActionState.Submitted, "new-client-update"),
        };

        /// <summary>
        /// Packs one row. The arguments are the id alone when there is no reply, otherwise the id
        /// and then the reply, and a missing check accepts any action; respondReason, for example,
        /// gets { "r1", "because" }.
        /// </summary>
        private static object[] Prompt(string method, UserAction action, ActionState state, string id, string reply = null,
            Func<UserAction, bool> check = null)
        {
            return new object[] { method, reply == null ? new object[] { id } : new object[] { id, reply }, action, state, check ?? (a => true) };
        }

        [Theory]
        [MemberData(nameof(Prompts))]
        public async Task PromptRepliesAnswerThePromptWithThatId(string method, object[] args, UserAction action, ActionState state,
            Func<UserAction, bool> check)
        {
            using var ui = Connect();
            _actionCenter.RequestNewInput(action);
            // The arguments are copied before the id is replaced, so the row's own array still
            // holds the right id for the second call.
            var otherId = (object[])args.Clone();
            otherId[0] = "other-id";
            // A reply addressed to an unknown id returns a Message, and the reply with the right
            // id must still succeed afterwards.
            Assert.NotNull((await ui.Rpc.InvokeWithCancellationAsync<JToken>(method, otherId, CancellationToken.None))["Message"]);
            Assert.Equal(true, await ui.Rpc.InvokeWithCancellationAsync<object>(method, args, CancellationToken.None));
            Assert.Equal(state, action.State);
            // Only prompts that end Done leave the pending list, while Submitted ones stay in it:
            // respondMotd removes the message of the day, but respondReason keeps r1 listed.
            Assert.Equal(state == ActionState.Done, !_actionCenter.GetPendingConsumerActions().Contains(action));
            Assert.True(check(action));
        }

        [Theory]
        [InlineData(ConnectionStatus.Idle, "Login")]
        [InlineData(ConnectionStatus.Connected, "Connected")]
        public async Task AnActivatedPromptIsShownUntilDeactivated(ConnectionStatus status, string view)
        {
            // A stored profile keeps the view off Setup, so the connection status alone picks
            // Login for Idle or Connected for Connected.
            _actionCenter.SetupLogic.AddProfile(ProfileUrl);
            _actionCenter.ConnectionStatus = status;
            using var ui = Connect();
            // The prompt becomes pending after the UI connects, and only the activate call makes
            // it the activeAction in the pushed state.
            _actionCenter.RequestNewInput(new ReasonAction("r1", "reason", "why?", "gw"));
            await ui.Rpc.InvokeAsync<JToken>("activateUserAction", "r1");
            await ui.WaitForState(s => s["view"].ToString() == view && s["data"]["activeAction"]?["id"]?.ToString() == "r1" &&
                s["data"]["actions"][0]["type"].ToString() == "reason");
            await ui.Rpc.InvokeAsync<JToken>("deactivateUserAction", "r1");
            // A deactivated prompt may be pushed as a missing activeAction or as a JSON null, and
            // both are accepted.
            await ui.WaitForState(s => s["data"]["activeAction"] == null || s["data"]["activeAction"].Type == JTokenType.Null);
        }

        [Fact]
        public async Task OnlyTheMainConnectionMayChangeSettingsOthersMayReply()
        {
            // Order matters here: the connection opened first is the main one, so settings calls
            // from the second are refused.
            using var main = Connect();
            using var other = Connect();
            var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => other.Rpc.InvokeAsync<JToken>("setAutoStart", true));
            // The refusal arrives as a JSON-RPC error with code -10, not as a result carrying a
            // Message.
            Assert.Equal(-10, refused.ErrorCode);
            await Assert.ThrowsAsync<RemoteInvocationException>(() => other.Rpc.InvokeAsync("quit"));
            // Neither refused call took effect: AutoStart is unchanged and no logout or shutdown
            // event was recorded.
            Assert.False(_actionCenter.AppSettings.AutoStart);
            Assert.Empty(_events);
            var motd = new MessageOfTheDayAction("hi");
            _actionCenter.RequestNewInput(motd);
            // Replies to prompts are accepted from a connection that is not the main one.
            Assert.Equal(true, await other.Rpc.InvokeAsync<object>("respondMotd", "message-of-the-day"));
            Assert.Equal(ActionState.Done, motd.State);
        }

        private UiClient Connect()
        {
            // Each call opens a new TCP connection to the listener's port, which the caller
            // disposes with using.
            return new UiClient(_listener.Port);
        }

        /// <summary>
        /// A UI: one JSON-RPC connection that keeps the states the service pushes.
        /// </summary>
        private sealed class UiClient : IDisposable
        {
            private readonly TcpClient _client = new TcpClient();
            /// <summary>
            /// Every state pushed through updateState, in arrival order. It is written from the
            /// RPC's incoming-message handling and read by WaitForState, so both sides lock it.
            /// </summary>
            private readonly List<JToken> _states = new List<JToken>();
            public JsonRpc Rpc { get; }

            public UiClient(int port)
            {
                _client.Connect(IPAddress.Loopback, port);
                var stream = _client.GetStream();
                // Messages go both ways as newline-delimited JSON over the single socket stream.
                Rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
                // StreamJsonRpc accepts local methods only before StartListening, so updateState
                // is registered first.
                Rpc.AddLocalRpcMethod("updateState", new Action<string, JToken>((view, data) =>
                {
                    lock (_states)
                    {
                        _states.Add(new JObject { ["view"] = view, ["data"] = data });
                    }
                }));
                Rpc.StartListening();
            }

            /// <summary>
            /// Waits until the latest pushed state matches.
            /// </summary>
            public async Task WaitForState(Func<JToken, bool> match)
            {
                // Polls up to 100 times with 50 ms pauses, about five seconds, and looks only at
                // the latest state, so an earlier state that matched does not count.
                for (var i = 0; i < 100; i++)
                {
                    lock (_states)
                    {
                        if (_states.Count > 0 && match(_states[^1]))
                        {
                            return;
                        }
                    }
                    await Task.Delay(50);
                }
                throw new TimeoutException("No such state was pushed");
            }

            public void Dispose()
            {
                // The RPC is disposed before the socket it reads from.
                Rpc.Dispose();
                _client.Dispose();
            }
        }
    }
}
