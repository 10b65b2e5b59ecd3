/*
 * Action base that tracks a Processing flag across a submission. SubmitWithProcessing sets the
 * flag before Submit, and reaching the Done or Cancelled state clears it. Any assignment of false
 * raises OnProcessingDone, even when the flag was already false, so subscribers may receive it
 * more than once.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui
{
    [KnownType(typeof(Action))]
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        public event ProcessingDoneDelegate OnProcessingDone;

        private bool _processing;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [DataMember(EmitDefaultValue = false)]
        public bool Processing
        {
            get => _processing;
            set
            {
                _processing = value;
                if (!_processing)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }

        protected ProcessingAction()
        {
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state == ActionState.Done || state == ActionState.Cancelled)
            {
                Processing = false;
            }
        }

        protected void SubmitWithProcessing()
        {
            Processing = true;
            Submit();
        }
    }
}
