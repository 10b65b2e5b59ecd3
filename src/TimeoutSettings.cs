using Shared.Base.Types;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Timing of the logic loop; read from the settings file.
    /// </summary>
    public class TimeoutSettings
    {
        /// <summary>
        /// Pause between two ticks of the logic loop, in milliseconds.
        /// </summary>
        public int LogicTimeout { get; set; } = 1000;

        /// <summary>
        /// How long the logged-in state reports Connecting before it reports the sites' state.
        /// </summary>
        public TimePassed ConnectingStatusTimeout { get; set; } = (TimePassed) 10;

        /// <summary>
        /// A new back-off timer of its own (due at once, then 2 s doubling up to 5 minutes).
        /// </summary>
        public static Timeout CreateBackoffTimeout()
        {
            return new Timeout((TimePassed) 2, (TimePassed) 300);
        }
    }
}
