namespace Shared.Base.Types;

/// <summary>
/// A span of time in seconds. Numbers convert to it, so callers may pass ints or doubles.
/// </summary>
public readonly record struct TimePassed(double Seconds)
{
    public static implicit operator TimePassed(double seconds) => new(seconds);

    public static TimePassed operator +(TimePassed a, TimePassed b) => new(a.Seconds + b.Seconds);
}
