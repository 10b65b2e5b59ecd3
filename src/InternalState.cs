/*
 * Base for the client's states: each holds the connection status it publishes and a reference back
 * to BusinessLogic. Subclasses only decide which next states are allowed. DoTransition validates,
 * then has BusinessLogic discard this state before preparing the new one; the caller swaps states
 * afterwards.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal abstract class InternalState : IInternalState
    {
        public ConnectionStatus ConnectionStatus { get; protected set; }

        protected readonly BusinessLogic BusinessLogic;

        protected abstract bool IsValidTransition(IInternalState newState);

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        public bool DoTransition(IInternalState newState)
        {
            if (!IsValidTransition(newState))
            {
                return false;
            }

            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);

            return true;
        }

        public abstract void Process(Time currentTime);
    }
}
