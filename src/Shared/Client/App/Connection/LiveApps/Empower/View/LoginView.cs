using System.Linq;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// The sign-in screen: the pending sign-in form or prompt, the prompts, and the one the connection activated
    /// while it is still pending.
    /// </summary>
    public class LoginView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public LoginView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        public object GetContract(IViewAction viewAction)
        {
            var actionCenter = _empowerActionCenter.ActionCenter;
            var actions = actionCenter.GetPendingConsumerActions();
            return new
            {
                settings = actionCenter.AppSettings,
                login = EmpowerActionCenter.ToContract(actions.OfType<LoginAction>().FirstOrDefault()),
                actions = _empowerActionCenter.GetPendingPrompts(),
                activeAction = _empowerActionCenter.GetActivePrompt(viewAction)
            };
        }
    }
}
