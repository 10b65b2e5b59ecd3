using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    /// <summary>
    /// A snapshot of the state shown to the UI: the screen and what the connected screen shows.
    /// </summary>
    public class ModelData
    {
        public ModelViewType View { get; }
        public List<Site> Sites { get; }
        public SessionDetailsContract SessionDetails { get; }
        public List<SiteEntitlements> SiteEntitlements { get; }
        public List<RingfenceRuleContract> RingfenceRules { get; }
        public AppShortcutStore AppShortcutStore { get; }

        /// <summary>
        /// The prompt the connection activated, while it is pending.
        /// </summary>
        public object ActiveAction { get; }

        public ModelData(ModelViewType view, ActionCenter actionCenter, object activeAction)
        {
            View = view;
            Sites = actionCenter.Sites;
            SessionDetails = actionCenter.SessionDetails;
            SiteEntitlements = actionCenter.SiteEntitlements;
            RingfenceRules = actionCenter.RingfenceRules;
            AppShortcutStore = actionCenter.AppShortcutStore;
            ActiveAction = activeAction;
        }
    }
}
