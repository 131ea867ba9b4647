namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose interval doubles on each restart, from min up to max; Reset starts again at
/// min.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _min;
    private readonly TimePassed _max;
    private TimePassed _next;

    public RetryTimerIncreasing(TimePassed min, TimePassed max, Behavior behavior = Behavior.Inactive)
        : base(min)
    {
        _min = min;
        _max = max;
        _next = min;
        TimeoutBehavior = behavior;
    }

    public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        Interval = _next;
        _next = Math.Min(_next.Seconds * 2, _max.Seconds);
        base.RestartTimer(currentTime, behavior);
    }

    public override void Reset()
    {
        _next = _min;
        base.Reset();
    }
}
