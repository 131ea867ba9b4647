/*
 * Lets any object, even a null reference, serialize through Serializer's shared options.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

public static class JsonExtensions
{
    public static string ToJson(this object? value, JsonSerializerOptions? options = null) =>
        Serializer.ToJson(value, options);
}
