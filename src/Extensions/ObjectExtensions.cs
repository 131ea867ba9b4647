namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object? value) => value?.GetType().Name ?? "null";

    /// <summary>
    /// The message of the exception and of each inner exception, joined.
    /// </summary>
    public static string GetMessage(this Exception exception)
    {
        var messages = new List<string>();
        for (var e = exception; e != null; e = e.InnerException)
            messages.Add(e.Message);
        return string.Join(" -> ", messages);
    }
}
