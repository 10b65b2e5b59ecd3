namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types
{
    /// <summary>
    /// Holds the prompt a UI connection activated by its id.
    /// </summary>
    public class ViewAction : IViewAction
    {
        public IUserAction UserAction { get; }

        public ViewAction(IUserAction userAction)
        {
            UserAction = userAction;
        }
    }
}
