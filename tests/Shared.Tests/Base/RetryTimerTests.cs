/*
 * Checks RetryTimer and RetryTimerIncreasing against a fixed start time: when they count as timed
 * out after a restart or a reset, and how the increasing wait grows up to its maximum.
 */
using Shared.Base.Types;
using Xunit;

namespace Shared.Tests.Base;

public class RetryTimerTests
{
    private static readonly Time Start = new(100);

    [Fact]
    public void NewAndResetTimersAreTimedOut_NormalWaitsTheInterval_ForceNeverTimeoutWaitsForever()
    {
        var timer = new RetryTimer(10);
        Assert.True(timer.HasTimedOut(Start));

        timer.RestartTimer(Start);
        Assert.False(timer.HasTimedOut(Start + 9));
        Assert.True(timer.HasTimedOut(Start + 10));

        timer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
        Assert.False(timer.HasTimedOut(Start + 1000));

        timer.Reset();
        Assert.True(timer.HasTimedOut(Start));
    }

    [Fact]
    public void Increasing_DoublesUpToMaxAndResetStartsAgain()
    {
        var timer = new RetryTimerIncreasing(1, 3);
        var waits = new List<double>();
        for (var i = 0; i < 4; i++)
        {
            timer.RestartTimer(Start);
            // Records the first whole second at which the timer has timed out. With start 1 and
            // max 3 the four rounds give 1, 2, 3, 3.
            waits.Add(Enumerable.Range(0, 10).First(s => timer.HasTimedOut(Start + s)));
        }
        Assert.Equal(new double[] { 1, 2, 3, 3 }, waits);

        timer.Reset();
        timer.RestartTimer(Start);
        Assert.True(timer.HasTimedOut(Start + 1));
    }

    [Fact]
    public void AddTimeoutBuffer_ArmsAResetTimer()
    {
        var timer = new RetryTimer(30);
        timer.Reset();
        timer.AddTimeoutBuffer(3);
        // Read after AddTimeoutBuffer, so the 3-second buffer is expected to count from the real
        // current time and not from Start.
        var now = Time.GetTimeInSecondsSinceStart();

        Assert.False(timer.HasTimedOut(now));
        Assert.True(timer.HasTimedOut(now + 4));
    }
}
