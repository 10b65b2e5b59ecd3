/*
 * Builds one UserActionLifeCycleLogic per identity provider. Every logic it builds shares the same
 * ActionCenter and remedy handler, and the provider decides which password and renewal prompts the
 * logic creates.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Makes the user-action lifecycle of one sign-in, with the identity provider it used.
    /// </summary>
    public class UserActionLogicFactory
    {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;

        public UserActionLogicFactory(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler)
        {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
        }

        /// <summary>
        /// Each call returns a new logic with an empty queue and no tracked actions; its Dispose
        /// withdraws what it has shown.
        /// </summary>
        public UserActionLifeCycleLogic Create(IdentityProvider identityProvider)
        {
            return new UserActionLifeCycleLogic(_actionCenter, _remedyActionHandler, identityProvider);
        }
    }
}
