/*
 * Reads a schema reference from a JSON object whose id, label and description members may come in
 * any order; missing members stay null. Writing always throws, so the converter serves
 * deserialization only.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.ContentSources.Schemas;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

/// <summary>
/// JSON converter for SourceSchemaReference class.
/// </summary>
internal class SourceSchemaReferenceConverter : JsonConverter<SourceSchemaReference>
{
    /// <inheritdoc/>
    public override SourceSchemaReference Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The serializer hands over the reader positioned on the object's opening brace.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected start of object.");
        }

        string? id = null, description = null, label = null;

        // The loop stops on the closing brace, leaving the reader on EndObject as the serializer
        // expects.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                var propertyName = reader.GetString();
                // Moves from the name to its value token so GetString reads the value; a
                // non-string value makes GetString throw.
                reader.Read();

                switch (propertyName)
                {
                    case "id":
                        id = reader.GetString();
                        break;
                    case "label":
                        label = reader.GetString();
                        break;
                    case "description":
                        description = reader.GetString();
                        break;
                    default:
                        // An object or array value is skipped whole, so its members are not read
                        // as this object's.
                        reader.Skip();
                        break;
                }
            }
        }

        // The arguments go in the order id, label, description, which differs from the declaration
        // order above.
        return new SourceSchemaReference(id, label, description);
    }

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, SourceSchemaReference value, JsonSerializerOptions options)
    {
        throw new NotSupportedException("Writing a source schema reference is not supported.");
    }
}
