/*
 * Declares the delegates for the ActionCenter's change notifications and the interface a UI
 * connection uses. OnAppShortcutsUpdated and OnConnectionStatus pass the new value.
 * OnPendingConsumerActionsUpdated, OnSitesUpdated, OnEntitlementTokenUpdated and
 * OnSessionDetailsChanged carry no data, so a handler has to read the matching property or call
 * GetPendingConsumerActions to learn what changed.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void AppShortcutsDelegate(AppShortcutStore store);
    public delegate void PendingConsumerActionsUpdatedDelegate();
    public delegate void ConnectionStatusDelegate(ConnectionStatus status);
    public delegate void SitesUpdatedDelegate();
    public delegate void EntitlementTokenUpdatedDelegate();
    public delegate void SessionDetailsChangedDelegate();
    public delegate void SendCurrentStateDelegate();

    /// <summary>
    /// The UI side of the ActionCenter: what a UI connection reads, the changes it is told of, and
    /// the commands it sends.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event AppShortcutsDelegate OnAppShortcutsUpdated;
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event ConnectionStatusDelegate OnConnectionStatus;
        event SitesUpdatedDelegate OnSitesUpdated;
        event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        event SendCurrentStateDelegate OnSendCurrentState;

        BiDirectionalDictionary<IUserAction> UserActionToId { get; }
        SetupLogic SetupLogic { get; }
        AppSettings AppSettings { get; }
        ClientType ClientType { get; }
        ConnectionStatus ConnectionStatus { get; }
        /// <summary>
        /// Each Site carries a Name and a Connected flag, per site, alongside the single summary in
        /// ConnectionStatus.
        /// </summary>
        List<Site> Sites { get; }
        List<SiteEntitlements> SiteEntitlements { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        SessionDetailsContract SessionDetails { get; }
        AppShortcutStore AppShortcutStore { get; }

        List<IAction> GetPendingConsumerActions();
        /// <summary>
        /// The silent flag is optional and stays false unless the caller passes true.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
        void Ready(ReadyParams readyParams);
        /// <summary>
        /// With both defaults, a plain Logout() passes no error message and asks for stored
        /// credentials to be cleared.
        /// </summary>
        void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true);
        void Shutdown();
        void WipeData();
        void ClearProfile();
        void CleanState();
        void SetAutoStart(bool autoStart);
        void SetAutoSaml(bool autoSaml);
        void SetDisplayName(string displayName);
        void SetLocale(string locale);
        /// <summary>
        /// AppTriggered names the app by id, while AppCanceled takes no argument.
        /// </summary>
        void AppTriggered(string id);
        void AppCanceled();
    }
}
