/*
 * UiSettings has no members. UiSettingsChanged is a JSON payload made of a type number and a
 * boolean value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings
{
}

[Serializable]
public class UiSettingsChanged
{
    /// <summary>
    /// Fields at their default (0 or false) are left out of written JSON, so a false Value is
    /// omitted rather than written.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
