/*
 * A plain number of seconds for durations: Time subtraction yields it, and Time addition and the
 * back-off Timeout take it.
 */
namespace Shared.Base.Types
{
    /// <summary>
    /// A span of time in seconds.
    /// </summary>
    public readonly struct TimePassed
    {
        public TimePassed(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static explicit operator TimePassed(int seconds) => new TimePassed(seconds);

        public override string ToString() => $"{Seconds:0.###}s";
    }
}
