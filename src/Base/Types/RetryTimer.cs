namespace Shared.Base.Types;

/// <summary>
/// A timer polled with the current time. Inactive (the start state and the state after Reset) is not
/// armed and counts as timed out, so the caller works at once; ForceNeverTimeout never times out;
/// Normal times out one interval after RestartTimer.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Normal,
        Inactive,
        ForceNeverTimeout
    }

    private Time _deadline;

    public RetryTimer(TimePassed interval)
    {
        Interval = interval;
    }

    public Behavior TimeoutBehavior { get; set; } = Behavior.Inactive;

    protected TimePassed Interval { get; set; }

    public bool HasTimedOut(Time currentTime) => TimeoutBehavior switch
    {
        Behavior.Inactive => true,
        Behavior.ForceNeverTimeout => false,
        _ => currentTime >= _deadline
    };

    public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        TimeoutBehavior = behavior;
        _deadline = currentTime + Interval;
    }

    public virtual void Reset()
    {
        TimeoutBehavior = Behavior.Inactive;
    }

    /// <summary>
    /// Pushes an armed deadline back by the buffer; an unarmed timer is armed to time out that long
    /// from now.
    /// </summary>
    public void AddTimeoutBuffer(TimePassed buffer)
    {
        if (TimeoutBehavior == Behavior.Normal)
        {
            _deadline += buffer;
            return;
        }

        TimeoutBehavior = Behavior.Normal;
        _deadline = Time.GetTimeInSecondsSinceStart() + buffer;
    }
}
