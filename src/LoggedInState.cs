/*
 * Each Process call runs the sub-logics first. Once the timeout has passed since the first tick,
 * it maps the connected sites to a status. It pushes that status to the UI only when it has
 * changed.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Runs the sub-logics on each tick. It reports Connecting until the connecting timeout has
    /// passed, then how many sites are connected; the only next state is disconnecting.
    /// </summary>
    internal class LoggedInState : InternalState
    {
        private readonly TimePassed _connectingStatusTimeout;
        /// <summary>
        /// This is set on the first Process call, not in the constructor, so the timeout counts
        /// from the first tick.
        /// </summary>
        private Time? _enteredAt;

        public LoggedInState(BusinessLogic businessLogic, TimePassed connectingStatusTimeout)
            : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingStatusTimeout = connectingStatusTimeout;
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSubLogic(currentTime);

            _enteredAt = _enteredAt ?? currentTime;
            // Example: with a 10-second timeout and a first tick at 100 s, a tick at 105 s returns
            // here, and a tick at 110 s goes on to compute the status.
            if ((currentTime - _enteredAt.Value).Seconds < _connectingStatusTimeout.Seconds)
            {
                return;
            }

            var status = ToConnectionStatus(BusinessLogic.GetConnectedSites());
            // Returning on an unchanged status keeps the UI from being refreshed on every tick.
            if (status == ConnectionStatus)
            {
                return;
            }

            ConnectionStatus = status;
            BusinessLogic.RefreshConnectionStatus();
        }

        private static ConnectionStatus ToConnectionStatus(BusinessLogic.ConnectedSitesStatus connectedSites)
        {
            switch (connectedSites)
            {
                case BusinessLogic.ConnectedSitesStatus.All:
                    return ConnectionStatus.Connected;
                case BusinessLogic.ConnectedSitesStatus.Partially:
                    return ConnectionStatus.PartiallyConnected;
                // Any other value maps to NoneConnected.
                default:
                    return ConnectionStatus.NoneConnected;
            }
        }

        public override string ToString()
        {
            return "loggedin";
        }
    }
}
