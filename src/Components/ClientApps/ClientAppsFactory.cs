/*
 * Keeps the shared ActionCenter, so each ClientAppLogic is built with only the sites logic of its
 * session.
 */
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppsFactory
    {
        private readonly ActionCenter _actionCenter;

        public ClientAppsFactory(ActionCenter actionCenter)
        {
            _actionCenter = actionCenter;
        }

        /// <summary>
        /// Returns a new ClientAppLogic, which subscribes to the ActionCenter's events at once; the
        /// caller must Dispose it to unsubscribe.
        /// </summary>
        public ClientAppLogic Create(SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ClientAppLogic(sitesLogic, _actionCenter);
        }
    }
}
