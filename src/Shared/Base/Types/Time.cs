/*
 * Wraps a count of seconds read from one shared Stopwatch, so readings from it only move forward
 * and can be compared and subtracted. Subtracting two Times gives a TimePassed, and adding a
 * TimePassed gives a later Time.
 */
using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in time, in seconds since the process started (monotonic).
    /// </summary>
    public readonly struct Time
    {
        private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time(SinceStart.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// For example, 7.5s minus 5s gives a span of 2.5s, and 5s plus that span gives 7.5s again.
        /// </summary>
        public static TimePassed operator -(Time later, Time earlier) => new TimePassed(later.Seconds - earlier.Seconds);

        public static Time operator +(Time time, TimePassed passed) => new Time(time.Seconds + passed.Seconds);

        public static bool operator <(Time left, Time right) => left.Seconds < right.Seconds;

        public static bool operator >(Time left, Time right) => left.Seconds > right.Seconds;

        public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;

        public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;

        /// <summary>
        /// Shows at most three decimals and drops trailing zeros: 12.3456 gives "12.346s" and 2.5
        /// gives "2.5s".
        /// </summary>
        public override string ToString() => $"{Seconds:0.###}s";
    }
}
