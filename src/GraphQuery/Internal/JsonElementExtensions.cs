/*
 * Walks JSON results along dot-separated paths such as "data.items", one property per segment. The
 * throwing walk either fails with the name of the missing segment or returns a default element.
 * The Try form reports a miss through its result instead. Extracting items chains the throwing
 * walk through data, then the model's source type, then items.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using EPiServer.ContentSources;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal static class JsonElementExtensions
{
    internal static JsonElement GetPropertyOrThrow(this JsonElement jsonElement, string propertyName, bool throwException = true)
    {
        var parts = propertyName.Split('.');

        var current = jsonElement;

        foreach (var part in parts)
        {
            try
            {
                current = current.GetProperty(part);
            }
            catch (KeyNotFoundException)
            {
                if (throwException)
                {
                    throw new InvalidOperationException($"Property '{part}' not found in JSON object.");
                }

                // A default JsonElement has ValueKind Undefined, so callers that pass false must
                // check that before reading the result.
                return default;
            }
        }

        return current;
    }

    internal static bool TryGetNestedProperty(this JsonElement jsonElement, string propertyName, out JsonElement value)
    {
        var parts = propertyName.Split('.');

        var current = jsonElement;

        foreach (var part in parts)
        {
            if (!current.TryGetProperty(part, out current))
            {
                // Both the path segments and the out value are reset on a miss, so a partial walk
                // never leaks out as a found value.
                value = default;
                return false;
            }
        }

        value = current;
        return true;
    }

    internal static JsonElement ExtractItemsFromJson(this JsonElement graphJsonResult, ContentSourceModel contentSourceModel)
    {
        var items = graphJsonResult
            .GetPropertyOrThrow("data")
            .GetPropertyOrThrow(contentSourceModel.SourceType)
            .GetPropertyOrThrow("items");

        // A null or object items value is rejected here, so callers can always enumerate the
        // returned element as an array.
        if (items.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException($"The items property is not an array.");
        }

        return items;
    }
}
