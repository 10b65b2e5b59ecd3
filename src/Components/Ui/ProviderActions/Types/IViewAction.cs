namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types
{
    /// <summary>
    /// The prompt that one UI connection has activated to show as its screen.
    /// </summary>
    public interface IViewAction
    {
        IUserAction UserAction { get; }
    }
}
