/*
 * Serializes and deserializes JSON with one shared option set that writes null properties too and
 * accepts numbers given as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public static class Serializer
{
    private static readonly JsonSerializerOptions Default = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public static JsonSerializerOptions IndentedJson { get; } = new(Default) { WriteIndented = true };

    /// <summary>
    /// Serializes by the runtime type, so derived-class properties are written; a null value
    /// becomes "null".
    /// </summary>
    public static string ToJson(object? value, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? Default);

    public static T ToObject<T>(string json) => JsonSerializer.Deserialize<T>(json, Default)!;
}
