/*
 * Formats sequences as bracketed, comma-separated text (quoted for strings, "null" for a null
 * sequence) and tests DNS suffixes against a trusted one.
 */
using Shared.Debug;

namespace Shared.Extensions;

public static class EnumerableExtensions
{
    public static string ToArrayString<T>(this IEnumerable<T>? items)
        => items == null ? "null" : "[" + string.Join(", ", items) + "]";

    public static string ToQuotedArrayString(this IEnumerable<string>? items)
        => items == null ? "null" : "[" + string.Join(", ", items.Select(i => $"'{i}'")) + "]";

    /// <summary>
    /// True when one of the suffixes equals the trusted suffix, ignoring case and outer dots.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        // Materialised once, so the log line and the match read the same items.
        var list = suffixes.ToList();
        if (logWhatYouFind) Log.Info($"DNS suffixes found: {list.ToQuotedArrayString()}");
        if (string.IsNullOrWhiteSpace(trustedDnsSuffix)) return false;
        var trusted = trustedDnsSuffix.Trim().Trim('.');
        // Both sides lose surrounding whitespace and dots, so ".corp.example." matches
        // "CORP.example"; null entries never match a non-empty trusted suffix.
        return list.Any(s => string.Equals(s?.Trim().Trim('.'), trusted, StringComparison.OrdinalIgnoreCase));
    }
}
