/*
 * Turns a content type's property definitions into query field selections, nesting the fields of
 * item types inside braces. A property without an item type is selected by name. A content
 * reference to a type that implements the global contract selects only its item metadata key and
 * type. Other item types recurse. The visited set holds the types on the current branch, so a
 * self-referencing type yields an empty selection and its field is dropped instead of looping.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal static class QueryBuilderExtensions
{
    internal static BaseTypeQueryBuilder AddFieldsRecursively(
        this BaseTypeQueryBuilder queryBuilder,
        IContentTypeRepository contentTypeRepository,
        string contentType)
    {
        // The root type starts in the set, so a field that points straight back at it is dropped
        // at the first level.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            contentType
        };

        foreach (var field in BuildFields(contentTypeRepository, contentType, visited))
        {
            queryBuilder.Field(field);
        }

        return queryBuilder;
    }

    private static IEnumerable<string> BuildFields(IContentTypeRepository contentTypeRepository, string contentType, HashSet<string> visited)
    {
        // An unknown type, or one without definitions, yields no fields rather than failing.
        var propertyDefinitions = contentTypeRepository.Load(contentType)?.PropertyDefinitions;

        if (propertyDefinitions is null)
        {
            yield break;
        }

        foreach (var propertyDefinition in propertyDefinitions)
        {
            var builtField = BuildField(contentTypeRepository, propertyDefinition, visited);

            if (builtField is not null)
            {
                yield return builtField;
            }
        }
    }

    private static string? BuildField(IContentTypeRepository contentTypeRepository, PropertyDefinition field, HashSet<string> visited)
    {
        if (field.ItemTypeReference is null)
        {
            return field.Name;
        }

        var nestedContent = TryBuildExternalContentReference(contentTypeRepository, field)
            ?? BuildNestedFields(contentTypeRepository, field.ItemTypeReference.Name, visited);

        // An empty nested selection is omitted instead of being emitted as empty braces; this
        // covers a cycle as well as a type with no usable fields.
        if (string.IsNullOrEmpty(nestedContent))
        {
            // Most likely external contenttypes
            return null;
        }

        // For _itemMetadata the nested names are split on spaces and kept once,
        // case-insensitively, with key and type added. For example, "key Key name" keeps key and
        // name and gains type.
        if (field.Name.Equals("_itemMetadata", StringComparison.OrdinalIgnoreCase))
        {
            var deduplicated = new HashSet<string>(
                nestedContent.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);

            deduplicated.Add("key");
            deduplicated.Add("type");

            nestedContent = string.Join(" ", deduplicated);
        }

        return $"{field.Name} {{ {nestedContent} }}";
    }

    private static string? TryBuildExternalContentReference(IContentTypeRepository contentTypeRepository, PropertyDefinition field)
    {
        if (field.Type.DataType == PropertyDataType.ContentReference)
        {
            var contentType = contentTypeRepository.Load(field.ItemTypeReference.GUID);
            if (contentType?.ImplementsGlobalContract(contentTypeRepository) == true)
            {
                return "_itemMetadata { key type }";
            }
        }

        return null;
    }

    private static string BuildNestedFields(IContentTypeRepository contentTypeRepository, string contentType, HashSet<string> visited)
    {
        if (!visited.Add(contentType))
        {
            // Already visited this type in the current branch → stop recursion
            return string.Empty;
        }

        try
        {
            return string.Join(" ", BuildFields(contentTypeRepository, contentType, visited));
        }
        finally
        {
            // string.Join consumes the lazy field sequence inside the try, so the type leaves the
            // set only after its whole branch is built; sibling fields can then reuse it.
            visited.Remove(contentType);
        }
    }
}
