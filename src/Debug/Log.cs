/*
 * Filters each message by level against one shared minimum, then writes a timestamped line to
 * standard error and, when FilePath is set, appends it to that file. All level helpers route
 * through Write, and changing Level raises OnLogLevelChanged.
 */
namespace Shared.Debug;

/// <summary>
/// Process-wide log. Lines at or above <see cref="Level"/> go to standard error (and FilePath).
/// </summary>
public static class Log
{
    private static readonly object Lock = new();
    private static LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel>? OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            // Only a real change raises OnLogLevelChanged, so setting the same level twice
            // notifies listeners once.
            if (_level == value) return;
            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// When set, lines are also appended to this file.
    /// </summary>
    public static string? FilePath { get; set; }

    public static bool IsDebugEnabled => _level <= LogLevel.Debug;
    public static bool IsTraceEnabled => _level <= LogLevel.Trace;

    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        // Enum order decides: with Level at Info, Trace, Dump and Debug are dropped and Info
        // through Fatal are written.
        if (level < _level) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        // One lock covers both writes, so concurrent lines reach console and file whole and in
        // matching order.
        lock (Lock)
        {
            Console.Error.WriteLine(line);
            if (FilePath != null) File.AppendAllText(FilePath, line + Environment.NewLine);
        }
    }
}
