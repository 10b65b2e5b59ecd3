/*
 * Holds the client UI's shared state (connection status, sites, entitlements, ringfence rules,
 * session details, app shortcuts and settings) and the list of actions waiting for user input, and
 * turns calls from providers and consumers into events. Each state setter raises a matching event
 * so subscribers can re-read the state; ConnectionStatus raises its event only on a real change.
 * Commands such as Logout, Shutdown, WipeData and Ready only log and raise events, and the
 * subscribed handlers do the work. Providers add or refresh an action with RequestNewInput and
 * finish it with RemoveRequest, both of which raise OnPendingConsumerActionsUpdated. Consumers
 * then read a copy of the list through GetPendingConsumerActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Profile;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui
{

    public class ActionCenter : IActionCenterConsumer, IActionCenterProvider, IAppLauncher
    {
        public event AppShortcutsDelegate OnAppShortcutsUpdated;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event ConnectionStatusDelegate OnConnectionStatus;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        public event AppSettingsUpdatedDelegate OnSettingsUpdated;
        public event LocaleInvokedDelegate OnLocaleInvoked;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCanceledDelegate OnAppCanceled;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        /// <summary>
        /// AddAction fills this map with each IUserAction and its Id. Nothing in this class takes
        /// entries out, so mappings stay after RemoveRequest and CleanUp.
        /// </summary>
        public BiDirectionalDictionary<IUserAction> UserActionToId { get; } = new BiDirectionalDictionary<IUserAction>();

        /// <summary>
        /// Must be assigned before SetAutoStart, SetAutoSaml, SetDisplayName or ClearProfile is
        /// called, because they dereference it without a null check.
        /// </summary>
        public AppSettings AppSettings { get; set; }

        /// <summary>
        /// Pending actions in insertion order. RequestNewInput checks Contains first, so the same
        /// action is never listed twice.
        /// </summary>
        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;

        public ClientType ClientType { get; }
        private ConnectionStatus _status = ConnectionStatus.Idle;

        /// <summary>
        /// The old instance is unsubscribed first so it no longer triggers SendCurrentState. The
        /// new value must not be null, because the handler is attached to it unconditionally.
        /// </summary>
        public SetupLogic SetupLogic {
            get => _setupLogic;
            set {
                if (this._setupLogic != null) {
                    this._setupLogic.OnSetupUpdated -= SendCurrentState;
                }
                this._setupLogic = value;
                this._setupLogic.OnSetupUpdated += SendCurrentState;
            }
        }
        public ConnectionStatus ConnectionStatus
        {
            get => _status;
            set
            {
                // An equal value returns early, so repeated assignments of the same status do not
                // raise OnConnectionStatus again.
                if (_status == value)
                {
                    return;
                }

                Debug.Log.Debug($"New connection status '{value}'");
                _status = value;
                NotifyOnConnectionStatusUpdates(_status);
            }
        }

        private List<Site> _sites = new List<Site>();

        /// <summary>
        /// Every assignment raises OnSitesUpdated, even when the same list is assigned again.
        /// CleanUp resets the backing field directly and raises no event.
        /// </summary>
        public List<Site> Sites
        {
            get => _sites;
            set
            {
                _sites = value;
                NotifyOnSitesUpdated();
            }
        }

        private List<SiteEntitlements> _siteEntitlements = new List<SiteEntitlements>();

        /// <summary>
        /// This setter and RingfenceRules both raise OnEntitlementTokenUpdated, so subscribers
        /// cannot tell which of the two changed.
        /// </summary>
        public List<SiteEntitlements> SiteEntitlements
        {
            get => _siteEntitlements;
            set
            {
                _siteEntitlements = value;
                NotifyOnEntitlementUpdated();
            }
        }
        
        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();
        
        public List<RingfenceRuleContract> RingfenceRules
        {
            get => _ringfenceRules;
            set
            {
                _ringfenceRules = value;
                NotifyOnEntitlementUpdated();
            }
        }
        
        private SessionDetailsContract _sessionDetails = new SessionDetailsContract();

        public SessionDetailsContract SessionDetails
        {
            get => _sessionDetails;
            set
            {
                _sessionDetails = value;
                NotifyOnSessionDetailsChanged();
            }
        }

        private SetupLogic _setupLogic;
        private AppShortcutStore _appShortcutStore;

        /// <summary>
        /// Raises OnAppShortcutsUpdated with the new store. The constructor sets the field
        /// directly, so no event fires at construction.
        /// </summary>
        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            set {
                _appShortcutStore = value;
                OnAppShortcutsUpdated?.Invoke(_appShortcutStore);
            }
        }

        /// <summary>
        /// Starts with an empty action list and shortcut store. AppSettings and SetupLogic are
        /// assigned later through their setters.
        /// </summary>
        public ActionCenter(IShortcutHandler shortcutHandler, ClientType clientType)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            ClientType = clientType;
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        /// <summary>
        /// The OTP actions' push and FIDO2 tasks get their cancel flags set before the list is
        /// cleared. Cleared actions are not Finished. Sites are replaced without OnSitesUpdated,
        /// and only one pending-actions event is raised at the end.
        /// </summary>
        public void CleanUp()
        {
            _sites = new List<Site>();

            foreach (var action in _actions)
            {
                (action as OtpAction)?.StopTask();
            }
            _actions.Clear();
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        /// <summary>
        /// Only raises OnCleanUpState. Unlike CleanUp, it leaves the action list, sites and
        /// shortcuts untouched here.
        /// </summary>
        public void CleanState()
        {
            Debug.Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// With the defaults, subscribers receive clearCredentials true and a null error. Both
        /// values are passed to OnLogout in that order.
        /// </summary>
        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true)
        {
            Debug.Log.Debug("Logging out");
            NotifyOnLogout(clearCredentials, errorMessage);
        }

        public void Shutdown()
        {
            Debug.Log.Debug("Shutting down");
            NotifyOnShutdown();
        }

        public void ClearProfile()
        {
            AppSettings.Setup.ClearProfile();
        }


        public void WipeData()
        {
            Debug.Log.Debug("Wiping data");
            NotifyOnWipeData();
        }

        public void Ready(ReadyParams readyParams)
        {
            Debug.Log.Trace("Received ready");
            NotifyOnReady(readyParams);
        }

        /// <summary>
        /// These setters change AppSettings in place and pass that same instance to
        /// OnSettingsUpdated.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetDisplayName(string displayName)
        {
            AppSettings.Setup.UpdateDisplayName(displayName);
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetLocale(string locale)
        {
            OnLocaleInvoked?.Invoke(locale);
        }

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public void AppCanceled()
        {
            OnAppCanceled?.Invoke();
        }

        /// <summary>
        /// Returns a shallow copy, so callers can enumerate it while actions are added or removed.
        /// The action objects themselves are shared.
        /// </summary>
        public List<IAction> GetPendingConsumerActions()
        {
            Debug.Log.Trace("Retrieve pending consumer actions");
            return new List<IAction>(_actions);
        }

        /// <summary>
        /// The event is raised whether or not the handler accepted the URL; its result is passed on
        /// as the handled flag.
        /// </summary>
        public void Launch(string uri, string source)
        {
            Debug.Log.Info($"Launching App with URL '{uri}'");
            var handled = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, handled);
        }

        /// <summary>
        /// An action already in the list is not added again but is still put back into waiting
        /// state and reported. A provider can therefore call this repeatedly to refresh the same
        /// prompt.
        /// </summary>
        public void RequestNewInput(IAction action)
        {
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }

            Debug.Log.Debug("Request new input for '" + action.PrintClassName() + "'");
            action.WaitForUserInput();
            NotifyActionUpdated(action);
        }

        /// <summary>
        /// An action that is not in the list returns without Finish being called. When silent is
        /// true only the event is suppressed; Finish still runs after the removal.
        /// </summary>
        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Debug.Log.IsDebugEnabled)
            {
                var silently = silent ? "silently" : "";
                Debug.Log.Debug("RemoveRequest '" + action.PrintClassName() + "' " + silently);
            }
            
            if (!ActionAlreadyExist(action))
            {
                Debug.Log.Debug("Action could not be found");
                return;
            }

            try
            {
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Debug.Log.Warn("Action already removed.");
                return;
            }

            action.Finish();
            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        /// <summary>
        /// The event carries no payload, so consumers fetch the new state through
        /// GetPendingConsumerActions.
        /// </summary>
        private void NotifyActionUpdated(IAction action)
        {
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        /// <summary>
        /// Example: with two earlier NewClientUpdateAction entries in the list, both are dropped
        /// without Finish and the new one is appended. At most one update action is ever pending.
        /// </summary>
        private void AddAction(IAction action)
        {
            if (action is IUserAction userAction)
            {
                UserActionToId.AddObject(userAction, userAction.Id);
            }

            if (action is NewClientUpdateAction)
            {
                var updateActions = _actions.FindAll(a => a is NewClientUpdateAction);
                foreach (var u in updateActions)
                {
                    _actions.Remove(u);
                }
            }

            _actions.Add(action);
        }

        /// <summary>
        /// Uses List.Contains, so matching goes by the action's Equals, which is reference equality
        /// unless the action type overrides it.
        /// </summary>
        private bool ActionAlreadyExist(IAction action)
        {
            return _actions.Contains(action);
        }

        private void NotifyOnShutdown()
        {
            OnShutdown?.Invoke();
        }

        private void NotifyOnWipeData()
        {
            OnWipeData?.Invoke();
        }

        private void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Debug.Log.Trace("[NotifyOnLogout]");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        /// <summary>
        /// The params are serialized to JSON only when debug logging is on, so the cost is skipped
        /// otherwise.
        /// </summary>
        private void NotifyOnReady(ReadyParams readyParams)
        {
            if (Debug.Log.IsDebugEnabled)
            {
                Debug.Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            }
            OnReady?.Invoke(readyParams);
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Debug.Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        private void NotifyOnConnectionStatusUpdates(ConnectionStatus status)
        {
            Debug.Log.Trace("[NotifyOnConnectionStatusUpdates]");
            OnConnectionStatus?.Invoke(status);
        }

        private void NotifyOnSitesUpdated()
        {
            Debug.Log.Trace("[NotifyOnServiceUpdated]");
            OnSitesUpdated?.Invoke();
        }

        private void NotifyOnEntitlementUpdated()
        {
            Debug.Log.Trace("[NotifyOnEntitlementUpdated]");
            OnEntitlementTokenUpdated?.Invoke();
        }

        private void NotifyOnSessionDetailsChanged()
        {
            Debug.Log.Trace("[NotifyOnVpnServiceSettingsChanged]");
            OnSessionDetailsChanged?.Invoke();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings)
        {
            Debug.Log.Trace("[NotifyOnSettingsUpdated]");
            OnSettingsUpdated?.Invoke(settings);
        }
    }
}
