/*
 * Converts a Graph JSON value to a CLR value. JSON null gives null. Without a type, a string gives
 * a string, a number a number, true and false a bool, and an object or array the element itself.
 * With a type, the value is converted to it; an object or array asked for a non-scalar type, such
 * as a block or a content reference, gives the element itself, so callers skip only nulls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static class JsonValueConverter
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    public static object? GetJsonValue(this JsonElement element, Type? type = null)
    {
        if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        if (type is null)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number when element.TryGetInt32(out var intValue) => intValue,
                JsonValueKind.Number when element.TryGetInt64(out var longValue) => longValue,
                JsonValueKind.Number => element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => element.Clone()
            };
        }

        if (type == typeof(string))
        {
            // A JSON value held as text, such as a JSON property, keeps its raw form.
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }

        if (type == typeof(JsonElement) || element.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            return element.Clone();
        }

        return element.Deserialize(type, JsonSerializerOptions);
    }
}
