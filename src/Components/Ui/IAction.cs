/*
 * Contract of a UI action's state machine: the UI submits or cancels, and the logic side takes
 * submissions and reads errors.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public interface IAction
    {
        ActionState State { get; }
        ErrorMessage ErrorMessage { get; set; }
        void WaitForUserInput();
        void Submit();
        void Cancel();
        void Finish();
        bool TakeSubmission();
        List<ErrorMessage> GetErrorMessages();
    }
}
