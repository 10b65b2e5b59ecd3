using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public delegate void ActionStateChangedDelegate(ActionState state);

    /// <summary>
    /// Base of every UI action: a small state machine (waiting for input, submitted, done,
    /// cancelled) whose changes are raised through OnStateChange. The UI side submits or cancels;
    /// the logic side reads the state, and the ActionCenter finishes the action when it removes it.
    /// </summary>
    public abstract class Action : IAction
    {
        public event ActionStateChangedDelegate OnStateChange;

        private readonly object _lock = new object();
        private ActionState _state = ActionState.Created;

        [JsonIgnore]
        [IgnoreDataMember]
        public ActionState State
        {
            get
            {
                lock (_lock)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// The error shown with the action; kept until removed with RemoveErrorMessages.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [DataMember(EmitDefaultValue = false)]
        public ErrorMessage ErrorMessage { get; set; }

        public void WaitForUserInput()
        {
            SetState(ActionState.WaitingForInput);
        }

        public void Submit()
        {
            SetState(ActionState.Submitted);
        }

        public void Cancel()
        {
            SetState(ActionState.Cancelled);
        }

        public void Finish()
        {
            SetState(ActionState.Done);
        }

        /// <summary>
        /// Moves a submitted action on to Handled and reports whether it was submitted, so an answer
        /// is carried out once even when two threads look at it.
        /// </summary>
        public bool TakeSubmission()
        {
            lock (_lock)
            {
                if (_state != ActionState.Submitted)
                {
                    return false;
                }
                _state = ActionState.Handled;
            }
            return true;
        }

        public virtual List<ErrorMessage> GetErrorMessages()
        {
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage);
        }

        public virtual void RemoveErrorMessages()
        {
            ErrorMessage = null;
        }

        private void SetState(ActionState state)
        {
            lock (_lock)
            {
                _state = state;
            }
            OnStateChange?.Invoke(state);
        }
    }
}
