using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Prefixes a log message with the component's debug name and the calling member.
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
        => $"[{debugName}.{caller}] {message}";
}
