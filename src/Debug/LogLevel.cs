namespace Shared.Debug;

/// <summary>
/// Ordered from most to least verbose; the native proxy shares these integers.
/// </summary>
public enum LogLevel
{
    Trace,
    Dump,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
