using System.Globalization;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up user-facing texts by key in the current language. Only English texts exist; a
/// missing key returns the key itself.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["Warning.SignOutAfterIdle"] = "You were signed out because the device was idle."
    };

    public static CultureInfo Language { get; private set; } = CultureInfo.GetCultureInfo("en");

    public static string Localize(string key) => English.TryGetValue(key, out var text) ? text : key;

    public static void SetLanguageFromLocale(string locale)
    {
        try
        {
            Language = CultureInfo.GetCultureInfo(locale.Replace('_', '-'));
        }
        catch (CultureNotFoundException)
        {
            Language = CultureInfo.GetCultureInfo("en");
        }
    }
}
