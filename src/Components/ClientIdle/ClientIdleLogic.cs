using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Compares the time since the user's last activity with the inactivity limit; a limit of
    /// zero turns the sign-out off. It triggers once.
    /// </summary>
    public class ClientIdleLogic : IClientIdleLogic
    {
        private readonly TimePassed _inactivityLimit;
        private readonly Func<Time> _lastUserActivity;
        private bool _triggered;

        public event ClientIdleTriggerDelegate OnTrigger;

        public ClientIdleLogic(TimePassed inactivityLimit, Func<Time> lastUserActivity)
        {
            _inactivityLimit = inactivityLimit;
            _lastUserActivity = lastUserActivity;
        }

        public void Process(Time currentTime)
        {
            if (_triggered || _inactivityLimit.Seconds <= 0 ||
                (currentTime - _lastUserActivity()).Seconds < _inactivityLimit.Seconds)
            {
                return;
            }

            _triggered = true;
            OnTrigger?.Invoke();
        }
    }
}
