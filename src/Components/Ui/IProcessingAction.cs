/*
 * Action with a processing flag and an event raised when processing is done.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void ProcessingDoneDelegate();

    public interface IProcessingAction : IAction
    {
        bool Processing { get; set; }
        event ProcessingDoneDelegate OnProcessingDone;
    }
}
