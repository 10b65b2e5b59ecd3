using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// Back-off timer. It starts due; each Normal activation arms it for the current delay and
    /// doubles the delay for the next one, up to the maximum. Reset, or the Inactive behaviour,
    /// returns to the initial delay; while Inactive it is always due.
    /// </summary>
    public class Timeout
    {
        public enum Behavior
        {
            Normal,
            Inactive
        }

        private readonly TimePassed _initialDelay;
        private readonly TimePassed _maxDelay;
        private TimePassed _delay;
        private Behavior _behavior = Behavior.Inactive;
        private Time? _dueAt;
        private double _buffer;

        public Timeout(TimePassed initialDelay, TimePassed maxDelay)
        {
            _initialDelay = initialDelay;
            _maxDelay = maxDelay;
            _delay = initialDelay;
        }

        public Behavior TimeoutBehavior
        {
            get => _behavior;
            set
            {
                _behavior = value;
                if (value == Behavior.Inactive)
                {
                    Reset();
                }
            }
        }

        public bool HasTimedOut(Time now)
        {
            return _behavior == Behavior.Inactive || _dueAt == null || now >= _dueAt.Value;
        }

        public void ActivateTimeout(Time now, Behavior behavior)
        {
            _behavior = behavior;
            if (behavior == Behavior.Inactive)
            {
                Reset();
                return;
            }

            _dueAt = now + new TimePassed(_delay.Seconds + _buffer);
            _buffer = 0;
            _delay = new TimePassed(Math.Min(_delay.Seconds * 2, _maxDelay.Seconds));
        }

        /// <summary>
        /// Back to the initial delay, due at once.
        /// </summary>
        public void Reset()
        {
            _delay = _initialDelay;
            _dueAt = null;
            _buffer = 0;
        }

        /// <summary>
        /// Pushes the next due time back by the given span (or the next armed one, if none is armed).
        /// </summary>
        public void AddTimeoutBuffer(TimePassed extra)
        {
            if (_dueAt != null)
            {
                _dueAt = _dueAt.Value + extra;
            }
            else
            {
                _buffer += extra.Seconds;
            }
        }
    }
}
