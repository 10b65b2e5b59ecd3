/*
 * A logic state: the status it reports, a guarded transition to another state, and its work on
 * each tick.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }

        bool DoTransition(IInternalState newState);

        void Process(Time currentTime);
    }
}
