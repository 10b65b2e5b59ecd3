/*
 * Runs BusinessLogic.ProcessLoggingIn each tick and reports an idle connection status meanwhile.
 * It may only be left for setup or the logged-in state.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState || newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingin";
        }
    }
}
