/*
 * Maps a schema field's type string to a CLR type. The element name is matched against the known
 * scalar names, and unknown names give null. A list type such as "[Int!]" becomes the matching
 * array, here int[].
 */
using System;
using System.Text.Json;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal record GraphProperty(string Type, bool Searchable, bool Index, Ref? Ref) : GraphTypeBase(Type), IGraphType
{
    public string Name { get; set; } = string.Empty;

    public Type? GetClrType()
    {
        string elementType = ExtractElementType();

        var clrType = elementType switch
        {
            "String" => typeof(string),
            "Int" => typeof(int),
            "DateTime" => typeof(DateTime),
            "Date" => typeof(DateTime),
            "Boolean" => typeof(bool),
            "Float" => typeof(double),
            "JSON" => typeof(JsonElement),
            _ => null,
        };

        if (!IsList())
        {
            return clrType;
        }

        // An unknown element type stays null for lists too, rather than becoming an array of some
        // fallback type.
        if (clrType is null)
        {
            return null;
        }

        // Return array type for CLR list/array representation
        return clrType.MakeArrayType();
    }
}
