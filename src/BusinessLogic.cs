/*
 * Drives the client through idle, setup, logging-in, logged-in and disconnecting states on a
 * single polling loop. It creates the session's sub-logics when a state is prepared and releases
 * them when a state is discarded. Start calls Process on every tick. Process first applies any
 * state queued by event handlers, then lets the current state call back into the matching Process
 * method here. Handlers from the token provider, action center, setup and version updates never
 * switch state themselves; they set _queuedState or flags that the loop picks up on its next tick.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Version;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Idle only when all three sub-logics report Idle; any other mix yields Running. Example:
        /// Idle, Running, Idle folds to Running at the second element and stays there.
        /// </summary>
        public LogicStatus Status => new[] { _vpnDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status }
            .Aggregate(LogicStatus.Idle, (acc, status) => (new[] { acc, status }.All(s => s == LogicStatus.Idle) ? LogicStatus.Idle : LogicStatus.Running));

        /// <summary>
        /// Result of GetConnectedSites: None when no site is connected, All when every site is,
        /// Partially otherwise.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsesFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly SetupLogic _setupLogic;
        private readonly bool _isPlap;

        /// <summary>
        /// Session components below stay null until the matching state is prepared in PrepareState,
        /// and are released again in DiscardState or Dispose.
        /// </summary>
        private Components.Controller.ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private VpnDriverLogic _vpnDriverLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        private ClientAppLogic _clientAppLogic;

        /// <summary>
        /// Set by the ready event and passed to the login factory; cleared on logout, on setup
        /// updates and when the constructor skips waiting for ready.
        /// </summary>
        private bool _shouldAutoLogin;

        /// <summary>
        /// Last site list published to the action center; UpdateAvailableSites compares against it
        /// so an unchanged list is not resent.
        /// </summary>
        private List<Site> _currentSites = new List<Site>();

        /// <summary>
        /// Milliseconds slept between loop ticks, from TimeoutSettings.LogicTimeout.
        /// </summary>
        private readonly int _processLoopWait;

        /// <summary>
        /// Set by Dispose; stops later entitlement tokens from triggering an auto-update.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Set by the latest logout request; read by the next login attempt and by
        /// ProcessDisconnecting to wipe the certificate and credentials.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set by RefreshConnectionStatus; Process publishes the status once and clears it.
        /// </summary>
        private bool _updateConnectionStatus;

        /// <summary>
        /// Loop condition of Start; also checked before moving on to logging in or logged in.
        /// </summary>
        private bool _keepRunning = true;

        /// <summary>
        /// Changed only through UpdateInternalState after the constructor's initial assignment.
        /// </summary>
        private IInternalState _internalState;
        /// <summary>
        /// Pending state written by event handlers and taken by UpdateToQueuedState at the start of
        /// the next tick; a later request overwrites one not yet taken.
        /// </summary>
        private IInternalState _queuedState;

        /// <summary>
        /// Error from the last logout request, handed to the next login attempt and then cleared.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;
        /// <summary>
        /// Login parameters and pending consumables for the current session; replaced when a
        /// disconnect is discarded or a login is prepared.
        /// </summary>
        private LoginData _loginData;
        private DeviceClaims.Os _osInformation;

        public BusinessLogic(
            LoginLogicFactory loginLogicFactory,
            VpnDriverLogicFactory vpnDriverLogicFactory,
            UserActionLogicFactory userActionLogicFactory,
            ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory,
            SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory,
            ClientAppsFactory clientAppsFactory,
            SetupLogic setupLogic,
            AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            bool waitForReady = true,
            bool isPlap = false)
        {
            _loginLogicFactory = loginLogicFactory;
            _vpnDriverLogicFactory = vpnDriverLogicFactory;
            _userActionLogicFactory = userActionLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _clientAppsesFactory = clientAppsFactory;

            _versionUpdateLogic = versionUpdateLogic;

            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;

            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;

            // A current state must exist before UpdateInternalState below, because that state is
            // asked to validate the transition.
            _internalState = new IdleState(this);

            _loginData = new LoginData();

            _osInformation = appConfig.SystemInformationProvider.OsInformation;

            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;

            _setupLogic = setupLogic;

            _isPlap = isPlap;

            _actionCenterProvider.SetupLogic = _setupLogic;

            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;
            tokenProvider.OnClaimsTokenUpdated += TokenProviderClaimsTokenUpdated;

            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;
            // Initial settings combine the setup returned by RetrieveSetup with the persisted
            // AutoStart and AutoSaml values.
            actionCenterProvider.AppSettings = new AppSettings(_setupLogic.RetrieveSetup(null))
            {
                AutoStart = _settingsManager.AutoStart,
                AutoSaml = _settingsManager.AutoSaml,
                ClientType = actionCenterProvider.ClientType
            };

            _setupLogic.OnSetupWillBeUpdated += SetupWillBeUpdated;
            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;

            // With waitForReady the target is IdleState again, which IdleState rejects, so nothing
            // changes until HandleOnReady queues setup. Without it the client moves straight into
            // SetupState.
            var state = waitForReady ? (IInternalState)new IdleState(this) : new SetupState(this);

            if (!waitForReady)
            {
                // Auto-login stays off unless a later ready event turns it on.
                _shouldAutoLogin = false;
            }

            UpdateInternalState(state);
        }

        /// <summary>
        /// Queues a return to setup unless setup is already current, since SetupState rejects a
        /// transition to itself. It also turns off auto-login for the next login attempt.
        /// </summary>
        private void SetupWillBeUpdated()
        {
            if (!(_internalState is SetupState))
            {
                _queuedState = new SetupState(this);
            }

            _shouldAutoLogin = false;
        }

        /// <summary>
        /// Acts only in the logged-in state, where _userActionLifeCycleLogic exists. A token
        /// without a message of the day still leads to a Consume call with an empty list.
        /// </summary>
        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            if (!(_internalState is LoggedInState))
            {
                return;
            }
            var consumables = new List<IConsumable>();

            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }

            _userActionLifeCycleLogic.Consume(consumables, null);
        }

        /// <summary>
        /// Null tokens are ignored. Otherwise the message of the day is forwarded, and ringfence
        /// rules and site entitlements are pushed to the action center. An auto-update starts only
        /// when the token has an update URL and disposal has not begun.
        /// </summary>
        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData == null)
                return;

            HandleTokenConsumables(authorizationData);

            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.SiteEntitlements = authorizationData.SiteEntitlements;

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");

            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
                return;
            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;

            }
            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");

            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        /// <summary>
        /// Username becomes null when claimsToken is null; the other session fields keep their
        /// values.
        /// </summary>
        private void TokenProviderClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            var sessionDetails = _actionCenterProvider.SessionDetails;
            sessionDetails.Username = claimsToken?.Info.Username;

            _actionCenterProvider.SessionDetails = sessionDetails;
        }

        /// <summary>
        /// Setting _disposing first stops entitlement updates that arrive during teardown from
        /// starting an auto-update. Clearing the logout error keeps it from reaching another login
        /// attempt.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");

            _disposing = true;
            _logoutErrorMessage = null;

            _vpnDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _clientAppLogic?.Dispose();
            _userActionLifeCycleLogic?.Dispose();

            Shutdown();

            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;

            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Resets session data held outside the sub-logics: the published site list (the cleared
        /// list itself is published), tokens, entitlements, ringfence rules and the platform pause
        /// flag. Auto-login is turned off so the next login is not automatic.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");

            _shouldAutoLogin = false;

            _currentSites.Clear();
            _actionCenterProvider.Sites = _currentSites;

            _tokenProvider.CleanUp();
            _actionCenterProvider.SiteEntitlements = new List<SiteEntitlements>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();

            _platformTools.Pause = false;

            Log.Info("Logout done.");
        }

        /// <summary>
        /// Start returns after the tick in progress; the login logic is disposed as well when
        /// present.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread, running one Process and then a sleep of _processLoopWait
        /// milliseconds per iteration until _keepRunning is cleared.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info($"ApplicationVersion: {ApplicationVersion.Current()?.Version}");
            Log.Info($"OSInformation: {_osInformation.Name} {_osInformation.Version}");
            Log.Info($"RuntimeVersion:  {Environment.Version}");

            while (_keepRunning)
            {
                var tick = Time.GetTimeInSecondsSinceStart();

                Process(tick);
                Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// Queued requests are applied before the state runs, so a logout or setup request takes
        /// effect on the tick after it was made. The connection status is published here only on
        /// request, after the state has run.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();

            _internalState.Process(currentTime);

            if (!_updateConnectionStatus)
                return;

            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        /// <summary>
        /// Called by the old state's DoTransition after DiscardState, while _internalState still
        /// holds the old state. Entering logged-in builds the session in dependency order. The site
        /// status provider feeds the VPN driver and sites logic, and the user-action lifecycle is
        /// shared by sites, client apps and controller. Consumables stored in _loginData before
        /// login are consumed here.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

            if (internalState is IdleState)
            {
            }

            if (internalState is SetupState)
            {
                // Current state is sent only when no setup exists yet and no migration is pending.
                if (!_actionCenterProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate)
                {
                    _actionCenterProvider.SendCurrentState();
                }
            }

            if (internalState is LoggingInState)
            {
                // The new LoginData replaces the previous instance and its stored consumables.
                // ControllerUrl and IdentityProvider are null when no profile is selected.
                _loginData = new LoginData
                {
                    ControllerUrl = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.ControllerUrl,
                    IdentityProvider = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.IdentityProvider
                };
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, _isPlap);
            }

            if (internalState is LoggedInState)
            {
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);
                _vpnDriverLogic = _vpnDriverLogicFactory.Create(_siteStatusProvider);
                _vpnDriverLogic.OnVpnDriverSettingsChanged += HandleOnSessionDetailsChanged;
                _userActionLifeCycleLogic = _userActionLogicFactory.Create(_loginData.IdentityProvider);
                _userActionLifeCycleLogic.Consume(_loginData.Consumables, null);
                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _userActionLifeCycleLogic);
                _clientAppLogic = _clientAppsesFactory.Create(_sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_actionCenterProvider.SiteEntitlements);
                _controllerLogic = _controllerLogicFactory.Create(_loginData, _userActionLifeCycleLogic);
                _controllerLogic.OnLogout += HandleOnLogout;
                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        /// <summary>
        /// Removing older update notices keeps at most one in _loginData. With no lifecycle logic,
        /// the notice waits in _loginData, which PrepareState consumes when a logged-in state is
        /// prepared; during a session it is consumed at once.
        /// </summary>
        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
            var updateClientConsumable = new UpdateClientConsumable(updateResult);

            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(updateClientConsumable);
            }
            else
            {
                _userActionLifeCycleLogic?.Consume(updateClientConsumable);
            }
        }

        /// <summary>
        /// Copies only the connection flag and addresses from the VPN driver; the username and
        /// other fields set elsewhere are kept.
        /// </summary>
        private void HandleOnSessionDetailsChanged(SessionDetailsContract vpnSessionDetails)
        {
            var sessionDetails = _actionCenterProvider.SessionDetails;
            sessionDetails.Connected = vpnSessionDetails.Connected;
            sessionDetails.Ip4 = vpnSessionDetails.Ip4;
            sessionDetails.Ip6 = vpnSessionDetails.Ip6;

            _actionCenterProvider.SessionDetails = sessionDetails;
        }

        /// <summary>
        /// Called on the old state during a transition. Leaving logged-in releases controller, user
        /// actions and idle tracking but keeps the VPN driver, site status provider, sites and
        /// client apps. Those are released only when the disconnecting state is left.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");

            if (internalState is IdleState)
            {
            }

            if (internalState is LoggingInState)
            {
                _loginLogic = null;
            }

            if (internalState is LoggedInState)
            {
                _vpnDriverLogic.OnVpnDriverSettingsChanged -= HandleOnSessionDetailsChanged;
                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;
                _userActionLifeCycleLogic.Dispose();
                _userActionLifeCycleLogic = null;
                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            if (internalState is DisconnectingState)
            {
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.Dispose();
                _sitesLogic = null;
                _clientAppLogic.Dispose();
                _clientAppLogic = null;
                // Resetting here rather than when logged-in is left keeps ControllerUrl available
                // to ClearLoginSettings during ProcessDisconnecting.
                _loginData = new LoginData();
            }
        }

        /// <summary>
        /// Skipped entirely while the platform reports it should not run. Otherwise one pass in
        /// fixed order. Sites are synchronized with the provider's current list before client apps
        /// run and the enriched site list is published.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _userActionLifeCycleLogic.Process();
            _controllerLogic.Process(currentTime);
            ProcessVpnDriver(currentTime);
            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            _clientAppLogic.Process();
            UpdateAvailableSites();
        }

        /// <summary>
        /// Moves to logging in once setup processing returns true, unless shutdown was requested.
        /// </summary>
        public void ProcessSetup(Time currentTime)
        {
            if (!_setupLogic.Process(currentTime))
            {
                return;
            }

            if (_keepRunning)
            {
                UpdateInternalState(new LoggingInState(this));
            }
        }

        /// <summary>
        /// Each tick passes the pending logout error and credential flag to the login logic, then
        /// clears the error so it is used once. On success the logged-in state is entered without
        /// notifying. A first pass of the VPN driver and all sub-logic runs before the new
        /// connection status is published.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            var success = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout);

            _logoutErrorMessage = null;

            if (!success || !_keepRunning)
            {
                return;
            }

            // updateUi is false so the status is published by NotifyNewState below, after the
            // first sub-logic pass.
            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout), false);
            ProcessVpnDriver(currentTime);
            ProcessSubLogic(currentTime);
            NotifyNewState(_internalState);
        }

        /// <summary>
        /// Credentials and the client certificate are wiped before leaving this state, because
        /// leaving it replaces _loginData, whose ControllerUrl ClearLoginSettings reads. After the
        /// move to setup the action center is cleaned and sent the current state.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");

            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _actionCenterProvider.AppSettings.Setup.ClearRememberMe();
            }

            Logout();
            UpdateInternalState(new SetupState(this));
            _actionCenterProvider.CleanUp();
            _actionCenterProvider.SendCurrentState();

            Log.Debug($"Disconnect complete, internalstate '{_internalState}'");
        }

        /// <summary>
        /// An incompatible driver API is only logged and the session continues. A driver
        /// malfunction queues a logout that keeps stored credentials and carries the error text to
        /// the next login.
        /// </summary>
        public void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible TUN driver detected. Details: {ex.Message}");
            }
            catch (VpnDriverMalfunctionException ex)
            {
                Log.Error($"Error in TUN driver. Error: {ex.Message}");
                HandleOnLogout(false, new ErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Action center cleanup for a disconnect runs before the transition, so it happens even if
        /// the current state rejects the disconnecting state.
        /// </summary>
        private void UpdateToQueuedState()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}']");

            if (_queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            // Taken in one step, so a state queued by another thread meanwhile is not lost.
            UpdateInternalState(Interlocked.Exchange(ref _queuedState, null));
        }

        /// <summary>
        /// Records the auto-login choice. From idle it queues setup; in any other state it only
        /// resends the current state to the action center.
        /// </summary>
        private void HandleOnReady(ReadyParams readyParams)
        {
            _shouldAutoLogin = readyParams.AutoLogin;

            if (_internalState is IdleState)
            {
                _queuedState = new SetupState(this);
                return;
            }
            _actionCenterProvider.SendCurrentState();
        }

        /// <summary>
        /// Drops any transition that was requested but not yet applied by the loop.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _queuedState = null;
        }

        /// <summary>
        /// Only records the request. The loop later applies DisconnectingState, and the flag and
        /// message are read by ProcessDisconnecting and the next login attempt. A newer request
        /// before the next tick overwrites these values.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");

            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _logoutErrorMessage = errorMessage;
        }

        /// <summary>
        /// Same effect as Shutdown, triggered from the action center.
        /// </summary>
        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");

            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Wipes secure storage and settings without changing the current state.
        /// </summary>
        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// Only AutoStart and AutoSaml are persisted from the incoming settings.
        /// </summary>
        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// The status is published on the next Process call, not immediately.
        /// </summary>
        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        /// <summary>
        /// A rejected transition leaves everything untouched. On acceptance the old state is
        /// discarded and the new one prepared before _internalState is swapped. updateUi false lets
        /// the caller publish the status later.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Debug($"NewLogicState '{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (!updateUi)
            {
                return;
            }
            NotifyNewState(newState);
        }

        /// <summary>
        /// Any exception from publishing the status is swallowed, so it does not propagate into the
        /// state loop.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            try
            {
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads _loginData.ControllerUrl, so it must run while the session's LoginData is still in
        /// place.
        /// </summary>
        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        /// <summary>
        /// Example: 3 sites with 2 connected gives a count of 2, which is neither 0 nor 3, so
        /// Partially. An empty list gives 0 and therefore None.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            var services = _sitesLogic.GetSites();
            var connectedSitesCount = services.Count(service => service.Connected);

            if (connectedSitesCount == 0)
            {
                return ConnectedSitesStatus.None;
            }

            return connectedSitesCount == services.Count
                ? ConnectedSitesStatus.All
                : ConnectedSitesStatus.Partially;
        }

        /// <summary>
        /// Fills short name and description from each site's entitlement token, giving null when no
        /// token exists. The entitlement count falls back to 0. The list is published only when it
        /// differs from the previous one, but the stored list is replaced every time.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var services = _sitesLogic.GetSites();
            services.ForEach(site =>
            {
                var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
                site.ShortName = entitlementToken?.SiteInfo.ShortName;
                site.Description = entitlementToken?.SiteInfo.Description;
                site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
            });
            if (!Site.AreSitesEqual(services, _currentSites))
            {
                _actionCenterProvider.Sites = services;
            }
            _currentSites = services;
        }

        /// <summary>
        /// Logs out with a localized idle warning while keeping stored credentials.
        /// </summary>
        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }

        /// <summary>
        /// Only a failed launch is reported: through the user-action lifecycle when logged in, else
        /// (the identity provider's page at sign-in) straight to the ActionCenter.
        /// </summary>
        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (succeeded)
            {
                return;
            }

            if (_userActionLifeCycleLogic == null)
            {
                _actionCenterProvider.RequestNewInput(new UnsupportedShortcutAction(source));
            }
            else
            {
                _userActionLifeCycleLogic.Consume(new UnsupportedShortcutConsumable(source));
            }
        }
    }
}
