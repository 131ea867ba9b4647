namespace Shared.Base.Utils;

/// <summary>
/// Copy-on-change helpers for read-only string lists; the result is a new list (or the same one
/// when nothing changed).
/// </summary>
public static class ReadOnlyListExtensions
{
    public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string>? list, string value)
    {
        list ??= new List<string>();
        return list.Contains(value) ? list : list.Append(value).ToList();
    }

    public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string>? list, string value)
    {
        list ??= new List<string>();
        return list.Contains(value) ? list.Where(item => item != value).ToList() : list;
    }
}
