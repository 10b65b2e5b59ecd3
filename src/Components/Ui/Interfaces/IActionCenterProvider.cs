/*
 * Declares the contract between the client logics and the ActionCenter UI. Events carry the UI's
 * commands to the logics: shutdown, logout, ready, wipe, settings, locale, shortcut launch,
 * clean-up, and app trigger or cancel. Properties hold the state the logics publish for the UI.
 * The methods add, withdraw or resend pending requests and push the current state. The delegates
 * declared beside it give each event its payload.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void AppSettingsUpdatedDelegate(AppSettings settings);
    public delegate void LocaleInvokedDelegate(string locale);
    public delegate void CleanUpStateDelegate();
    public delegate void AppTriggeredDelegate(string id);
    public delegate void AppCanceledDelegate();
    public delegate void ShutdownDelegate();
    public delegate void ReadyDelegate(ReadyParams readyParams);
    public delegate void WipeDataDelegate();
    /// <summary>
    /// handled reports whether the shortcut at uri was opened.
    /// </summary>
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool handled);

    /// <summary>
    /// The logic side of the ActionCenter: the state the logics set for the UI, the pending actions
    /// they request, and the UI commands they listen to.
    /// </summary>
    public interface IActionCenterProvider
    {
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event AppSettingsUpdatedDelegate OnSettingsUpdated;
        event LocaleInvokedDelegate OnLocaleInvoked;
        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        event CleanUpStateDelegate OnCleanUpState;
        event AppTriggeredDelegate OnAppTriggered;
        event AppCanceledDelegate OnAppCanceled;

        SetupLogic SetupLogic { get; set; }
        AppSettings AppSettings { get; set; }
        /// <summary>
        /// Unlike the other state properties, this one is read-only, so the logics can read the
        /// client type but not set it.
        /// </summary>
        ClientType ClientType { get; }
        ConnectionStatus ConnectionStatus { get; set; }
        List<Site> Sites { get; set; }
        List<SiteEntitlements> SiteEntitlements { get; set; }
        List<RingfenceRuleContract> RingfenceRules { get; set; }
        SessionDetailsContract SessionDetails { get; set; }
        AppShortcutStore AppShortcutStore { get; set; }

        void CleanUp();
        void SendCurrentState();
        /// <summary>
        /// The user-action lifecycle also calls this again for an action that is already shown,
        /// after putting an error on it.
        /// </summary>
        void RequestNewInput(IAction action);
        /// <summary>
        /// The user-action lifecycle passes silent as true only when a newer notice with the same
        /// id replaces a pending one.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
    }
}
