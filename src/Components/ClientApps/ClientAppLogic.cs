/*
 * Shows the apps that the entitled sites' gateways publish as shortcuts, and launches the app the
 * user triggers. Each Process call gathers every app from the sites logic's sources, keeps those
 * of entitled sites, and gives the ActionCenter a new shortcut store only when the ordered list
 * changed. It then retries the pending trigger. The ActionCenter's trigger and cancel events set
 * and clear a single pending app id that Process reads. Until ParseEntitlementToken is called the
 * entitled set is empty, so no shortcuts appear, and Dispose detaches the events and empties the
 * shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Shows the apps the entitled sites' gateways publish as shortcuts in the ActionCenter, and
    /// launches the one the user triggers once its site is connected (until the user cancels).
    /// </summary>
    public class ClientAppLogic : IDisposable
    {
        private readonly SitesLogic _sitesLogic;
        private readonly ActionCenter _actionCenter;

        /// <summary>
        /// Site names from the last ParseEntitlementToken call; the set is replaced as a whole,
        /// never edited in place.
        /// </summary>
        private HashSet<string> _entitledSites = new HashSet<string>();
        /// <summary>
        /// The list last pushed to the ActionCenter; Process compares against it and
        /// LaunchTriggeredApp looks triggered ids up in it.
        /// </summary>
        private List<ClientApp> _apps = new List<ClientApp>();
        /// <summary>
        /// Written by the ActionCenter event handlers and read by Process; volatile so each read
        /// sees the latest write.
        /// </summary>
        private volatile string _triggeredAppId;

        public ClientAppLogic(SitesLogic sitesLogic, ActionCenter actionCenter)
        {
            _sitesLogic = sitesLogic;
            _actionCenter = actionCenter;
            _actionCenter.OnAppTriggered += HandleAppTriggered;
            _actionCenter.OnAppCanceled += HandleAppCanceled;
        }

        /// <summary>
        /// Only apps of the sites named here are shown.
        /// </summary>
        public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
        {
            // A null list clears the entitlements, so the next Process hides every shortcut.
            _entitledSites = new HashSet<string>((siteEntitlements ?? new List<SiteEntitlements>()).Select(site => site.Name));
        }

        public void Process()
        {
            var apps = _sitesLogic.ClientAppSources
                .SelectMany(source => source.ClientApps)
                .Where(app => _entitledSites.Contains(app.SiteName))
                .ToList();

            // The comparison uses field strings in order, because ClientAppParser builds new
            // ClientApp objects on every update. Any changed field or a new order counts as a
            // change; an unchanged list does not rebuild the store.
            if (!apps.Select(Describe).SequenceEqual(_apps.Select(Describe)))
            {
                _apps = apps;
                UpdateShortcuts(apps);
            }

            // This runs on every tick, even when the list is unchanged, so a trigger waiting for
            // its site to connect is retried.
            LaunchTriggeredApp();
        }

        public void Dispose()
        {
            _actionCenter.OnAppTriggered -= HandleAppTriggered;
            _actionCenter.OnAppCanceled -= HandleAppCanceled;
            // Hands the ActionCenter an empty store so no stale shortcuts stay visible after
            // disposal.
            UpdateShortcuts(new List<ClientApp>());
        }

        private void LaunchTriggeredApp()
        {
            // The field is copied once, so the lookup and the launch use the same id even if a
            // handler changes the field meanwhile.
            var appId = _triggeredAppId;
            var app = _apps.Find(candidate => candidate.Id == appId);
            // An id not in the current list, a site missing from GetSites, or a site not Connected
            // all leave the trigger pending for a later tick.
            if (app == null || _sitesLogic.GetSites().Find(site => site.Name == app.SiteName)?.Connected != true)
            {
                return;
            }

            // The id is cleared before launching, so one trigger launches at most once.
            _triggeredAppId = null;
            _actionCenter.Launch(app.Url, app.Name);
        }

        private void UpdateShortcuts(List<ClientApp> apps)
        {
            // A new store is built and assigned each time, so the store assigned earlier is never
            // modified.
            var store = new AppShortcutStore();
            store.Apps.AddRange(apps);
            _actionCenter.AppShortcutStore = store;
        }

        private void HandleAppTriggered(string id)
        {
            Log.Info($"App '{id}' triggered.");
            _triggeredAppId = id;
        }

        private void HandleAppCanceled()
        {
            Log.Info($"App '{_triggeredAppId}' canceled.");
            _triggeredAppId = null;
        }

        private static string Describe(ClientApp app)
        {
            return $"{app.SiteName}/{app.Id}/{app.Name}/{app.Url}";
        }
    }
}
