/*
 * Builds the object sent for the connected screen by combining a ModelData snapshot with the
 * pending prompts read live from the Empower action center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// The screen while signed in: sites, session, entitlements, apps, the pending prompts and the activated one.
    /// </summary>
    public class ConnectedView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public ConnectedView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        /// <summary>
        /// Every field but actions comes from the model, while actions is fetched at call time, so
        /// it can differ from the state the model captured.
        /// </summary>
        public object GetContract(ModelData model)
        {
            return new
            {
                sites = model.Sites,
                sessionDetails = model.SessionDetails,
                siteEntitlements = model.SiteEntitlements,
                ringfenceRules = model.RingfenceRules,
                apps = model.AppShortcutStore,
                actions = _empowerActionCenter.GetPendingPrompts(),
                activeAction = model.ActiveAction
            };
        }
    }
}
