/*
 * Starting state with no per-tick work; it accepts moves to setup, logging in or logged in only. A
 * transition to idle itself is therefore rejected and changes nothing.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{

    internal class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState
                || newState is LoggedInState
                || newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            // nothing driven here, handled by events Ui->Application and Api->Application
        }

        public override string ToString()
        {
            return "idle";
        }
    }
}
