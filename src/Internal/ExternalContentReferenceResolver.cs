/*
 * Turns a JSON item that a property links to into a CMS content reference. The property's item
 * type must derive from a global contract. The item's _itemMetadata key and type then choose a
 * concrete content type, that type selects a registered content source by GUID, and the id mapper
 * turns source key and item id into a content link. False means the property is not handled here;
 * true means it was handled, even when the reference stays empty after a logged problem.
 */
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Resolves references to content that exists in external content sources.
/// </summary>
internal sealed class ExternalContentReferenceResolver(
    IGraphIdMapper graphIdMapper,
    IContentTypeRepository contentTypeRepository,
    IContentSourceRegistry contentSourceRegistry,
    ILogger<ExternalContentReferenceResolver> logger) : IExternalContentReferenceResolver
{
    public bool TryResolve(PropertyDefinition propertyDef, JsonElement item, out ContentReference contentReference)
    {
        // Reset first so every early exit yields an empty reference.
        contentReference = ContentReference.EmptyReference;

        var propertyRefContentType = contentTypeRepository.Load(propertyDef.ItemTypeReference.GUID);

        if (propertyRefContentType is null)
        {
            logger.ItemTypeNotFound(
                propertyDef.Name,
                propertyDef.ItemTypeReference.GUID);
            // An unknown item type still counts as handled, with an empty reference.
            return true;
        }

        if (!propertyRefContentType.ImplementsGlobalContract(contentTypeRepository))
        {
            // The only path returning false: properties whose item type is not bound to a global
            // contract are left to the caller.
            return false;
        }

        if (!item.TryGetProperty("_itemMetadata", out var itemMetadataElem))
        {
            logger.ItemMetadataMissing(propertyDef.Name);
            return true;
        }

        // Guard order: missing, or Key not a string
        if (!itemMetadataElem.TryGetProperty("key", out var keyProp))
        {
            logger.KeyMissing(propertyDef.Name);
            return true;
        }

        // The key must convert to a non-blank string; anything else is logged and gives an empty
        // reference.
        if (JsonValueConverter.GetJsonValue(keyProp) is not string contentId || string.IsNullOrWhiteSpace(contentId))
        {
            logger.KeyEmptyOrInvalid(propertyDef.Name, item);
            return true;
        }

        if (!itemMetadataElem.TryGetProperty("type", out var typeProp))
        {
            logger.TypeMissing(propertyDef.Name);
            return true;
        }

        // Unlike the key, the type must itself be a JSON string and is not converted.
        if (typeProp.ValueKind is not JsonValueKind.String)
        {
            logger.TypeInvalid(propertyDef.Name, item);
            return true;
        }

        var typeName = typeProp.GetString();

        if (string.IsNullOrEmpty(typeName))
        {
            logger.TypeEmpty(propertyDef.Name, item);
            return true;
        }

        // Prefer the concrete content type of the referenced item when available.
        var concreteType = ResolveContentType(propertyDef, item, typeName);

        // Fall back to the contract type if the concrete type could not be
        // resolved.
        concreteType ??= propertyRefContentType;

        // Picks the first registered content source whose content type GUID equals the chosen
        // type; sources without a GUID are skipped.
        var key = contentSourceRegistry.ListModel(ListContentSourceModelOptions.Default).FirstOrDefault(csm => csm.ContentTypeGuid.HasValue && csm.ContentTypeGuid.Value == concreteType.GUID)?.Key;

        if (key is null)
        {
            logger.ContentSourceKeyMissing(
                propertyRefContentType.Name,
                propertyRefContentType.GUID,
                propertyDef.Name);
            return true;
        }

        var graphIdMapping = ResolveGraphIdMapping(contentId, key);

        // A default mapping from a failed lookup and a mapping with an empty link both count as
        // unresolved.
        if (graphIdMapping.Equals(default(GraphIdMapping)) || graphIdMapping.ContentLink == ContentReference.EmptyReference)
        {
            logger.ContentReferenceNotResolved(
                propertyDef.Name,
                contentId,
                key);
            return true;
        }

        contentReference = graphIdMapping.ContentLink!;
        return true;
    }

    private ContentType? ResolveContentType(PropertyDefinition propertyDef, JsonElement item, string typeName)
    {
        // The prefixed name is tried first: type Article loads graph:Article, and only if that is
        // missing, after a log entry, plain Article.
        var concreteType = contentTypeRepository.Load("graph:" + typeName);

        if (concreteType is null)
        {
            logger.ContentTypeNotFound(
                propertyDef.Name,
                typeName,
                item);

            concreteType = contentTypeRepository.Load(typeName);
        }

        return concreteType;
    }

    private GraphIdMapping ResolveGraphIdMapping(string contentId, string contentSourceKey)
    {
        var mapping = default(GraphIdMapping);

        try
        {
            // Only the first mapping for the single requested id is used; none yields the default
            // value.
            mapping = graphIdMapper.Resolve(contentSourceKey, [contentId], true).FirstOrDefault();
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException is raised if a content link is assigned
            // before the item has been indexed (and ergo sync with graph mapping id missing).
            // Relations will be resolved later when this property is set again, there is no functionality that
            // lets us postpone relation resolving during sync at this point.
        }

        return mapping;
    }
}
