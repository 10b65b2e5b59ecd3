namespace Shared.Client.Logic.Components.Ui
{
    public enum ActionState
    {
        Created,
        WaitingForInput,
        Submitted,
        /// <summary>
        /// The submission was taken by the logic side and is being carried out.
        /// </summary>
        Handled,
        Done,
        Cancelled
    }
}
