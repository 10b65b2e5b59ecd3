/*
 * Traces Timeout by hand with Time values in seconds. A fresh, reset or inactive timeout counts as
 * timed out at once. Each Normal activation waits longer than the last, up to the maximum. A
 * buffer is added once to the armed or next deadline.
 */
using Shared.Base.Types;
using Xunit;

namespace Shared.Client.Tests
{
    public class TimeoutTests
    {
        private static Time At(double seconds) => new Time(seconds);

        [Fact]
        public void NormalActivationsBackOffUntilResetOrInactive()
        {
            // The minimum is 2 s and the maximum 5 s, so the waits below run 2 s, 4 s, then 5 s,
            // where growth stops at the cap.
            var timeout = new Timeout((TimePassed) 2, (TimePassed) 5);
            Assert.True(timeout.HasTimedOut(At(0)));

            timeout.ActivateTimeout(At(0), Timeout.Behavior.Normal);
            Assert.False(timeout.HasTimedOut(At(1.9)));
            Assert.True(timeout.HasTimedOut(At(2)));

            timeout.ActivateTimeout(At(2), Timeout.Behavior.Normal);
            Assert.False(timeout.HasTimedOut(At(5.9)));
            Assert.True(timeout.HasTimedOut(At(6)));

            timeout.ActivateTimeout(At(6), Timeout.Behavior.Normal);
            Assert.False(timeout.HasTimedOut(At(10.9)));
            Assert.True(timeout.HasTimedOut(At(11)));

            // Reset drops the back-off, so the next activation waits the 2 s minimum again (11 to
            // 13).
            timeout.Reset();
            Assert.True(timeout.HasTimedOut(At(11)));
            timeout.ActivateTimeout(At(11), Timeout.Behavior.Normal);
            Assert.True(timeout.HasTimedOut(At(13)));

            timeout.ActivateTimeout(At(13), Timeout.Behavior.Normal);
            // Inactive makes the timeout expire at once and restarts the back-off: the next
            // activation at 13 again ends at 15.
            timeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            Assert.True(timeout.HasTimedOut(At(13)));
            timeout.ActivateTimeout(At(13), Timeout.Behavior.Normal);
            Assert.True(timeout.HasTimedOut(At(15)));
        }

        [Fact]
        public void BufferDelaysTheArmedOrTheNextTimeout()
        {
            var timeout = new Timeout((TimePassed) 2, (TimePassed) 60);
            timeout.ActivateTimeout(At(0), Timeout.Behavior.Normal);
            // The 30 s buffer moves the deadline from 2 to 32.
            timeout.AddTimeoutBuffer((TimePassed) 30);
            Assert.False(timeout.HasTimedOut(At(31)));
            Assert.True(timeout.HasTimedOut(At(32)));

            timeout.Reset();
            // A buffer added after Reset does not arm the timeout; it carries into the next
            // activation, giving 32 + 2 + 10 = 44.
            timeout.AddTimeoutBuffer((TimePassed) 10);
            Assert.True(timeout.HasTimedOut(At(32)));
            timeout.ActivateTimeout(At(32), Timeout.Behavior.Normal);
            Assert.False(timeout.HasTimedOut(At(43)));
            Assert.True(timeout.HasTimedOut(At(44)));
        }
    }
}
