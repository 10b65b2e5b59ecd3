using Shared.Base.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// What the UI connections use of the one ActionCenter: its commands and state, the model of the screen to
    /// show, and the pending action a reply is meant for.
    /// </summary>
    public class EmpowerActionCenter
    {
        /// <summary>
        /// Raised on every change of what the UI shows, and when the ActionCenter is asked to send the current
        /// state.
        /// </summary>
        public event SendCurrentStateDelegate OnUiStateChanged;

        public ActionCenter ActionCenter { get; }

        /// <summary>
        /// When the user last asked something of the client through a UI; the start counts as the first time.
        /// </summary>
        public Time LastUserActivity { get; set; } = Time.GetTimeInSecondsSinceStart();

        public EmpowerActionCenter(ActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
            actionCenter.OnSendCurrentState += NotifyUiStateChanged;
            actionCenter.OnPendingConsumerActionsUpdated += NotifyUiStateChanged;
            actionCenter.OnSitesUpdated += NotifyUiStateChanged;
            actionCenter.OnEntitlementTokenUpdated += NotifyUiStateChanged;
            actionCenter.OnSessionDetailsChanged += NotifyUiStateChanged;
            actionCenter.OnConnectionStatus += _ => NotifyUiStateChanged();
            actionCenter.OnSettingsUpdated += _ => NotifyUiStateChanged();
            actionCenter.OnAppShortcutsUpdated += _ => NotifyUiStateChanged();
        }

        public void Ready(ReadyParams readyParams)
        {
            ActionCenter.Ready(readyParams);
        }

        /// <summary>
        /// A snapshot of what the UI shows; the screen follows the connection status and the setup.
        /// </summary>
        public ModelData GetModel(IViewAction viewAction)
        {
            var view = ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, ActionCenter.AppSettings.Setup, viewAction);
            return new ModelData(view, ActionCenter, GetActivePrompt(viewAction));
        }

        /// <summary>
        /// The prompt a connection activated, in the form the UI reads, while it is still pending.
        /// </summary>
        public object GetActivePrompt(IViewAction viewAction)
        {
            return ToContract(ActionCenter.GetPendingConsumerActions().FirstOrDefault(a => ReferenceEquals(a, viewAction?.UserAction)));
        }

        /// <summary>
        /// The pending action of this type with this id (any id when null); throws when there is none, so a reply
        /// to an action that has gone has no effect.
        /// </summary>
        public T GetPendingAction<T>(string id = null) where T : class, IAction
        {
            var action = ActionCenter.GetPendingConsumerActions().OfType<T>()
                .FirstOrDefault(a => id == null || (a as IUserAction)?.Id == id);
            if (action == null)
            {
                throw new InvalidOperationException($"No pending {typeof(T).Name} {id}".TrimEnd());
            }
            return action;
        }

        /// <summary>
        /// The pending prompts in the form the UI reads.
        /// </summary>
        public List<object> GetPendingPrompts()
        {
            return ActionCenter.GetPendingConsumerActions().OfType<UserAction>().Select(ToContract).ToList();
        }

        /// <summary>
        /// The form the UI reads of an action: its kind, the id a reply names and its message, with the action's
        /// own fields under "details" (the base classes' fields are not serialized with a data-contract action).
        /// </summary>
        public static object ToContract(IAction action)
        {
            var userAction = action as UserAction;
            return action == null ? null : new
            {
                type = userAction?.Type ?? action.GetType().Name,
                id = userAction?.Id,
                message = userAction?.Message,
                source = userAction?.Source,
                showFullscreen = userAction?.ShowFullscreen,
                prioritized = userAction?.Prioritized,
                details = action
            };
        }

        /// <summary>
        /// Sets the reply on the pending action and submits it; a sign-in action is submitted without its links.
        /// </summary>
        public void Submit<T>(string id, Action<T> setReply = null) where T : ProcessingAction
        {
            var action = GetPendingAction<T>(id);
            setReply?.Invoke(action);
            if (action is LoginAction loginAction)
            {
                loginAction.SubmitWithLinks(false);
                return;
            }
            action.Submit();
        }

        /// <summary>
        /// Takes the pending prompt off the ActionCenter, which finishes it.
        /// </summary>
        public void Dismiss<T>(string id) where T : class, IAction
        {
            ActionCenter.RemoveRequest(GetPendingAction<T>(id));
        }

        private void NotifyUiStateChanged()
        {
            OnUiStateChanged?.Invoke();
        }
    }
}
