namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Something for the user (a notice or a prompt) that the user-action lifecycle turns into a user action.
    /// </summary>
    public interface IConsumable
    {
    }
}
