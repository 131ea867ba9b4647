/*
 * Readings come from one Stopwatch, so they only move forward and ignore changes to the wall
 * clock. ToDateTimeOffset maps a reading to UTC by adding it to the instant taken at the same
 * start.
 */
namespace Shared.Base.Types;

/// <summary>
/// A point on the process's monotonic clock, in seconds since the process started.
/// </summary>
public readonly record struct Time(double Seconds)
{
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly DateTimeOffset Start = DateTimeOffset.UtcNow;

    public static Time GetTimeInSecondsSinceStart() => new(Clock.Elapsed.TotalSeconds);

    public DateTimeOffset ToDateTimeOffset() => Start.AddSeconds(Seconds);

    /// <summary>
    /// Shifts a point by a span: Time(10) + 5 gives Time(15), which is how RetryTimer sets its
    /// deadlines.
    /// </summary>
    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);
    public static TimePassed operator -(Time a, Time b) => new(a.Seconds - b.Seconds);
    public static bool operator <(Time a, Time b) => a.Seconds < b.Seconds;
    public static bool operator >(Time a, Time b) => a.Seconds > b.Seconds;
    public static bool operator <=(Time a, Time b) => a.Seconds <= b.Seconds;
    public static bool operator >=(Time a, Time b) => a.Seconds >= b.Seconds;
}
