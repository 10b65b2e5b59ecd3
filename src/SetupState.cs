/*
 * Runs BusinessLogic.ProcessSetup each tick, and its only permitted next state is logging in.
 * Queued requests for any other state are therefore rejected while in setup.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class SetupState : InternalState
    {
        public SetupState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSetup(currentTime);
        }

        public override string ToString()
        {
            return "setup";
        }
    }
}
