/*
 * Turns a search-service JSON result into read-only content items, keeping each item's position in
 * the original result array. BuildIndexedFromJson reads every item's ID and groups the IDs by
 * source model. For a "globalcontract" model, each item's model is chosen by its metadata type.
 * IDs with no model that parse as GUIDs are set aside for a permanent-link lookup. Each group is
 * resolved in one bulk call, and IDs that don't resolve are dropped. The rest get a typed instance
 * from CreateContentInstance or CreateCmsContractInstance. BuildContentFromJson then applies a
 * fixed sequence of assignments that ends with the instance made read-only, and the results are
 * sorted back into input order.
 */
using EPiServer.Construction;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Extensions.Internal;
using EPiServer.Filters;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;
using PropertyDefinition = EPiServer.DataAbstraction.PropertyDefinition;

using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Holds only injected services and keeps no per-call state, so separate build calls do not affect
/// each other.
/// </summary>
internal class GraphContentBuilder : IGraphContentBuilder
{
    private IGraphIdMapper _graphIdMapper;
    private IContentFactory _contentFactory;
    private IBlockPropertyFactory _blockPropertyFactory;
    private IPropertyDefinitionRepository _propertyDefinitionRepository;
    private IContentTypeRepository _contentTypeRepository;
    private IUrlSegmentGenerator _urlSegmentGenerator;
    private IPermanentLinkMapper _permanentLinkMapper;
    private IExternalContentReferenceResolver _externalContentReferenceResolver;
    private ILogger<GraphContentBuilder> _logger;

    public GraphContentBuilder(IGraphIdMapper graphIdMapper, IContentFactory contentFactory,
        IBlockPropertyFactory blockPropertyFactory, IPropertyDefinitionRepository propertyDefinitionRepository,
        IContentTypeRepository contentTypeRepository, IUrlSegmentGenerator urlSegmentGenerator,
        IPermanentLinkMapper permanentLinkMapper, IExternalContentReferenceResolver externalContentReferenceResolver,
        ILogger<GraphContentBuilder> logger)
    {
        _graphIdMapper = graphIdMapper;
        _contentFactory = contentFactory;
        _blockPropertyFactory = blockPropertyFactory;
        _propertyDefinitionRepository = propertyDefinitionRepository;
        _contentTypeRepository = contentTypeRepository;
        _urlSegmentGenerator = urlSegmentGenerator;
        _permanentLinkMapper = permanentLinkMapper;
        _externalContentReferenceResolver = externalContentReferenceResolver;
        _logger = logger;
    }

    /// <summary>
    /// Drops the indexes from BuildIndexedFromJson, so list positions shift wherever an input item
    /// was skipped or failed to resolve; use the indexed variant when positions must line up with
    /// the input.
    /// </summary>
    public IList<IContent> BuildFromJson(ContentSourceModel contentSourceModel, JsonElement graphJsonResult,
        IList<ContentSourceModel> contentSourceModels = null)
    {
        var contentItemsIndexed = BuildIndexedFromJson(contentSourceModel, graphJsonResult, contentSourceModels);
        return contentItemsIndexed.Select(x => x.Content).ToList();
    }

    public IList<(int Index, IContent Content)> BuildIndexedFromJson(ContentSourceModel contentSourceModel,
        JsonElement graphJsonResult, IList<ContentSourceModel> contentSourceModels = null)
    {
        var contentItems = new List<(int Index, IContent Content)>();
        // The source model must have an "Id" mapping; its value is the field path read from every
        // item to get that item's external ID.
        var propertyMappingFieldId = contentSourceModel.PropertyMappings["Id"];
        // The result is enumerated with EnumerateArray below, so the extracted element must be a
        // JSON array.
        var jsonResponses = graphJsonResult.ExtractItemsFromJson(contentSourceModel);

        // Group by source model so we can resolve each group's IDs with the correct contract
        var lookupsByContract = new Dictionary<ContentSourceModel, List<(int index, string id, JsonElement jsonElement)>>();
        // Holds items that matched no source model but whose ID parses as a GUID; these are
        // resolved through permanent links instead of the ID mapper.
        var permanentLinkIdsByRawId = new List<(int index, Guid id, JsonElement jsonElement)>();

        // Find all lookup ID fields and accumulate for a bulk request
        var originalIndex = 0;
        foreach (var graphItem in jsonResponses.EnumerateArray())
        {
            // The ID is taken as text, so numeric and string IDs are compared and looked up as
            // strings.
            var id = graphItem.GetPropertyOrThrow(propertyMappingFieldId).GetJsonValue()?.ToString();
            if (id != null)
            {
                var itemSourceModel = contentSourceModel;

                // Pick the correct source model for cross-type references (e.g. globalcontract)
                if (contentSourceModel.Type == "globalcontract")
                {
                    // The item's type is matched case-insensitively against SourceType; if nothing
                    // matches, or contentSourceModels is null, itemSourceModel becomes null and
                    // the item falls through to the GUID branch below.
                    var typeName = graphItem.GetPropertyOrThrow("_itemMetadata.type").GetJsonValue().ToString();
                    itemSourceModel =
                        contentSourceModels?.FirstOrDefault(
                            x => x.SourceType.Equals(typeName, StringComparison.OrdinalIgnoreCase));
                }

                if (itemSourceModel != null)
                {
                    // Items whose ID fails the model's KeyFormat are only logged and skipped; they
                    // are not tried as permanent links.
                    if (!IsValidIdFormat(id, itemSourceModel))
                    {
                        _logger.UnexpectedKeyFormat(itemSourceModel.Key, itemSourceModel.KeyFormat, id);
                    }
                    else
                    {
                        // Creates each group on first use; every entry keeps its original index so
                        // the final sort can restore order.
                        if (!lookupsByContract.TryGetValue(itemSourceModel, out var group))
                        {
                            group = new();
                            lookupsByContract[itemSourceModel] = group;
                        }

                        group.Add((originalIndex, id, graphItem));
                    }
                }
                else if (Guid.TryParse(id, out var guid))
                {
                    permanentLinkIdsByRawId.Add((originalIndex, guid, graphItem));
                }
            }

            originalIndex++;
        }

        // Resolve IDs per contract — each contract uses its own key for lookup
        foreach (var (itemSourceModel, items) in lookupsByContract)
        {
            // Duplicates are only logged: the mapper is asked once per distinct ID, but every
            // item, duplicates included, is still built as its own instance from the shared
            // mapping.
            var externalIds = items
                .Select(x => x.id)
                .ToList();
            var uniqueExternalIds = externalIds.Distinct().ToList();
            if (externalIds.Count != uniqueExternalIds.Count)
            {
                _logger.DuplicateExternalIds(itemSourceModel.Key);
            }

            // Mapped results are keyed case-insensitively, so "ABC" in the JSON matches a mapping
            // for "abc"; ToDictionary throws if two returned mappings differ only by case.
            var mappedIdsByExternalId = _graphIdMapper.Resolve(itemSourceModel.Key, uniqueExternalIds, true)
                .ToList()
                .ToDictionary(m => m.ExternalId, m => m, StringComparer.OrdinalIgnoreCase);

            foreach (var (index, id, jsonElement) in items)
            {
                // IDs the mapper does not return are dropped without a log entry, leaving a gap at
                // that index.
                if (!mappedIdsByExternalId.TryGetValue(id, out var mappedId))
                {
                    continue;
                }

                // For Item source model, check if the resolved content type is an image
                // Images should use AssetItem source model, other content types keep their contract
                var isItemSourceModel = contentSourceModel.Key == "Item" && (contentSourceModels != null && contentSourceModels.Any());

                if (isItemSourceModel)
                {
                    try
                    {
                        var isImage = itemSourceModel.ContentTypeBase == ContentTypeBase.Image;
                        // First throws when no "AssetItem" model exists, and that exception, like
                        // any failure in creating or building, lands in the catch, which rebuilds
                        // the item with the outer model; a second failure there propagates to the
                        // caller.
                        var assetItemContractSourceModel = contentSourceModels.First(x => x.Key == "AssetItem");
                        var itemOrAssetItemContractSourceModel = isImage ? assetItemContractSourceModel : contentSourceModel;
                        var itemInstance = CreateContentInstance(itemOrAssetItemContractSourceModel, mappedId);
                        contentItems.Add((index, BuildContentFromJson(itemOrAssetItemContractSourceModel, itemInstance, jsonElement)));
                    }
                    catch
                    {
                        // If we can't determine the content type, default to the original content source model
                        var contentInstance = CreateContentInstance(contentSourceModel, mappedId);
                        contentItems.Add((index, BuildContentFromJson(contentSourceModel, contentInstance, jsonElement)));
                    }
                }
                else
                {
                    var contentInstance = CreateContentInstance(contentSourceModel, mappedId);
                    contentItems.Add((index, BuildContentFromJson(contentSourceModel, contentInstance, jsonElement)));
                }
            }
        }

        // Resolve permanent links for all IDs that had no matching source model
        if (permanentLinkIdsByRawId.Count > 0)
        {
            // Distinct GUIDs let one bulk Find call cover all items.
            var uniqueGuids = permanentLinkIdsByRawId
                .Select(item => item.id)
                .Distinct()
                .ToList();

            // GUIDs that Find does not return are dropped below; ToDictionary throws if Find
            // returns the same Guid twice.
            var permanentLinkMapsByGuid = _permanentLinkMapper
                .Find(uniqueGuids)
                .ToDictionary(pl => pl.Guid, pl => pl);

            foreach (var (index, guid, jsonElement) in permanentLinkIdsByRawId)
            {
                if (permanentLinkMapsByGuid.TryGetValue(guid, out var permanentLinkMap))
                {
                    // Items resolved through permanent links are always built with the outer
                    // model, whatever their metadata type.
                    var contentInstance = CreateCmsContractInstance(contentSourceModel, guid, permanentLinkMap);
                    contentItems.Add((index, BuildContentFromJson(contentSourceModel, contentInstance, jsonElement)));
                }
            }
        }

        // Sort by original index to restore ordering
        contentItems.Sort((a, b) => a.Index.CompareTo(b.Index));

        return contentItems;
    }

    /// <summary>
    /// Loads the content type from the model's ContentTypeGuid and throws ArgumentException if it
    /// is unset or not found. It creates the instance with property defaults applied, then takes
    /// its identity (link and GUID) from the ID mapping.
    /// </summary>
    private IContent CreateContentInstance(ContentSourceModel contentSourceModel, GraphIdMapping mappedId)
    {
        ArgumentExceptionExtensions.ThrowIfPropertyIsNull(mappedId.ExternalId, null, null);
        var contentType = contentSourceModel.ContentTypeGuid.HasValue
            ? _contentTypeRepository.Load(contentSourceModel.ContentTypeGuid.Value)
            : null;
        contentType = contentType ?? throw new ArgumentException("Content type defined by contentSourceModel could not be found", nameof(contentSourceModel));

        var contentInstance = (IContent)_contentFactory.CreateContent(contentType, new BuildingContext(contentType) { SetPropertyValues = true });
        contentInstance.ContentTypeID = contentType.ID;
        contentInstance.ContentLink = mappedId.ContentLink;
        contentInstance.ContentGuid = mappedId.ContentGuid;
        return contentInstance;
    }

    /// <summary>
    /// Works like CreateContentInstance, but the identity comes from the permanent link: the GUID
    /// is the raw ID from the query and the link is the map's ContentReference.
    /// </summary>
    private IContent CreateCmsContractInstance(ContentSourceModel contentSourceModel,
        Guid guid, PermanentLinkMap permanentLinkMap)
    {
        var contentType = contentSourceModel.ContentTypeGuid.HasValue
            ? _contentTypeRepository.Load(contentSourceModel.ContentTypeGuid.Value)
            : null;
        contentType = contentType ?? throw new ArgumentException("Content type defined by contentSourceModel could not be found", nameof(contentSourceModel));

        var contentInstance = (IContent)_contentFactory.CreateContent(contentType, new BuildingContext(contentType) { SetPropertyValues = true });
        contentInstance.ContentGuid = guid;
        contentInstance.ContentLink = permanentLinkMap.ContentReference;
        contentInstance.ContentTypeID = contentType.ID;
        return contentInstance;
    }


    /// <summary>
    /// Order matters: properties are filled before AssignRoutable because the route segment is
    /// built from Name, which the "Name" mapping sets, and FinalizeContent must run last because it
    /// makes the instance read-only.
    /// </summary>
    private IContent BuildContentFromJson(ContentSourceModel contentSourceModel, IContent contentInstance,
        JsonElement jsonElement)
    {
        AssignAccessControlList(contentInstance);
        AssignStatus(contentInstance);
        AssignLocale(contentInstance);
        AssignPageData(contentInstance);
        PopulateProperties(contentInstance, jsonElement, contentSourceModel);
        AssignRoutable(contentInstance);
        FinalizeContent(contentInstance);

        return contentInstance;
    }

    /// <summary>
    /// The mapped pass runs first, then AssignProperties visits every non-metadata property by its
    /// own name. Where both passes touch a property, the second wins, and it sets to null (or
    /// rejects, if required) any property whose name is absent from the JSON.
    /// </summary>
    private void PopulateProperties(IContent contentInstance, JsonElement jsonElement,
        ContentSourceModel contentSourceModel)
    {
        PopulatePropertyMappingProperties(contentInstance, jsonElement, contentSourceModel);
        AssignProperties(contentInstance.Property, jsonElement);
    }

    private static void PopulatePropertyMappingProperties(IContent contentInstance, JsonElement jsonElement,
        ContentSourceModel contentSourceModel)
    {
        if (jsonElement.TryGetProperty("_id", out var idElement))
        {
            contentInstance.Property["_id"].Value = idElement.GetJsonValue();
        }

        // Each mapping value serves as both the JSON field path and the content property name; the
        // key only matters for "Name", e.g. {"Name": "title"} sets both contentInstance.Name and
        // property "title" from the JSON field "title".
        foreach (var (key, value) in contentSourceModel.PropertyMappings)
        {
            if (key == null)
            {
                throw new ArgumentException("Content source property mappings key cannot be null.");
            }

            var propertyElement = jsonElement.GetPropertyOrThrow(value, false);
            // A JSON null, or a value that converts to null, leaves both Name and the property at
            // their defaults.
            if (propertyElement.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            var valueElement = propertyElement.GetJsonValue();
            if (valueElement == null)
            {
                continue;
            }

            if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                contentInstance.Name = valueElement.ToString();
            }

            // Mappings that point to a field with no matching content property still set Name, if
            // the key is "Name", and are otherwise ignored.
            var propData = contentInstance.Property[value];
            if (propData == null)
            {
                continue;
            }

            propData.Value = valueElement;
        }
    }

    /// <summary>
    /// Creates an empty block of the property's item type and fills it with the same
    /// AssignProperties logic. Nesting of any depth is handled by the recursion CreatePropertyValue
    /// → BuildContentFromProperty → AssignProperties.
    /// </summary>
    private BlockData BuildContentFromProperty(PropertyDefinition property, JsonElement jsonElement)
    {
        var blockData = _blockPropertyFactory.Create(property.ItemTypeReference.GUID, true);
        AssignProperties(blockData.Property, jsonElement);
        return blockData;
    }

    private void AssignProperties(PropertyDataCollection properties, JsonElement jsonElement)
    {
        foreach (var property in properties.Where(p => !p.IsMetaData))
        {
            // Loads the definition once per property for every item built; a missing definition
            // aborts the build with ValidationException.
            var propertyDef = _propertyDefinitionRepository.Load(property.PropertyDefinitionID) ??
                              throw new ValidationException($"Property definition with ID {property.PropertyDefinitionID} not found.");

            // A field that is missing and a field that is JSON null are treated the same way.
            if (propertyDef != null && jsonElement.TryGetNestedProperty(property.Name, out var item) &&
                item.ValueKind != JsonValueKind.Null)
            {
                // Collection type
                if (propertyDef.Kind == PropertyDefinitionKind.List)
                {
                    // Passes the parent element rather than item, so ConvertJsonToCollection looks
                    // the array up again by property name.
                    var list = ConvertJsonToCollection(jsonElement, property, propertyDef)!;
                    property.Value = list;
                }
                else
                {
                    var value = CreatePropertyValue(propertyDef, item, property.PropertyValueType);
                    property.Value = value;
                }
            }
            else
            {
                // Throws out of the whole build call unless the Item/AssetItem catch above retries
                // the item.
                if (property.IsRequired)
                {
                    throw new ValidationException("Required property '" + property.Name + "' not found in JSON.");
                }

                property.Value = null;
            }
        }
    }

    /// <summary>
    /// Requires a PropertyCollection and creates a List&lt;T&gt;, where T comes from the property's
    /// IList&lt;T&gt; value type. Entries that convert to null are skipped, and the rest go through
    /// CreatePropertyValue. For example, IList&lt;string&gt; with ["a", null, "b"] yields a
    /// two-item list ["a", "b"].
    /// </summary>
    private IList? ConvertJsonToCollection(JsonElement jsonElement, PropertyData property, PropertyDefinition propertyDef)
    {
        if (property is not PropertyCollection)
        {
            throw new ValidationException("Property " + property.Name + " is not a collection type.");
        }

        var listElement = jsonElement.GetPropertyOrThrow(property.Name);

        var genericType = GetGenericCollectionType(property.PropertyValueType) ??
                          throw new ValidationException($"Failed to get generic type for property {property.Name} of type {property.PropertyValueType}.");

        var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(genericType)) as IList ??
                   throw new ValidationException($"Failed to create collection of type {property.PropertyValueType}.");

        // A JSON null array yields an empty list rather than null.
        if (listElement.ValueKind != JsonValueKind.Null)
        {
            foreach (var item in listElement.EnumerateArray())
            {
                if (item.GetJsonValue(genericType) == null)
                {
                    continue;
                }

                var value = CreatePropertyValue(propertyDef, item, genericType);
                list.Add(value);
            }
        }


        return list;
    }

    /// <summary>
    /// A property with an ItemTypeReference becomes either an external ContentReference or a nested
    /// block; otherwise the JSON value is converted to the requested type.
    /// </summary>
    private object CreatePropertyValue(PropertyDefinition propertyDef, JsonElement item, Type? type = null)
    {
        object? value = null;
        if (propertyDef.ItemTypeReference != null)
        {
            // external reference property type
            if (type == typeof(ContentReference) && _externalContentReferenceResolver.TryResolve(propertyDef, item, out var reference))
            {
                return reference;
            }

            // nested property type
            value = BuildContentFromProperty(propertyDef, item);
        }
        else
        {
            value = item.GetJsonValue(type);
        }

        return value;
    }

    /// <summary>
    /// Walks listType and its base classes for a type constructed from IList&lt;&gt; and returns
    /// its type argument, e.g. IList&lt;string&gt; gives string. It returns null when none is
    /// found, which ConvertJsonToCollection turns into a ValidationException.
    /// </summary>
    private static Type? GetGenericCollectionType(Type? listType)
    {
        while (listType != null)
        {
            if (listType.IsGenericType &&
                listType.GetGenericTypeDefinition() == typeof(IList<>))
            {
                break;
            }

            listType = listType.BaseType;
        }

        // A null listType here means the walk reached the end of the base-class chain without a
        // match.
        if (listType == null || !listType.IsGenericType)
        {
            return null;
        }

        return listType.GetGenericArguments().First();
    }

    private static void AssignAccessControlList(IContent contentInstance)
    {
        if (contentInstance is IContentSecurable securable)
        {
            // Grants the Everyone role read access, on top of any entries the descriptor already
            // has.
            securable.GetContentSecurityDescriptor().AddEntry(new AccessControlEntry(EveryoneRole.RoleName, AccessLevel.Read, SecurityEntityType.Role));
        }
    }

    private static void AssignStatus(IContent contentInstance)
    {
        if (contentInstance is IVersionable versionable)
        {
            // Marks the item as live published content with no pending publish.
            versionable.Status = VersionStatus.Published;
            versionable.IsPendingPublish = false;
        }
    }

    private void AssignLocale(IContent contentInstance)
    {
        if (contentInstance is ILocale locale)
        {
            // Every item is language-neutral: invariant culture is its language, its master
            // language and its only existing language.
            locale.Language = CultureInfo.InvariantCulture;
            if (contentInstance is ILocalizable localizable)
            {
                localizable.MasterLanguage = locale.Language;
                localizable.ExistingLanguages = new[] { localizable.Language };
            }
        }
    }

    private void AssignPageData(IContent contentInstance)
    {
        if (contentInstance is PageData pd)
        {
            // Pages are given no child sort order.
            pd.ChildSortOrder = FilterSortOrder.None;
        }
    }

    private void AssignRoutable(IContent contentInstance)
    {
        if (contentInstance is IRoutable routable)
        {
            // A null Name produces a segment from an empty string; this runs after properties are
            // filled, so the mapped Name is used.
            routable.RouteSegment = _urlSegmentGenerator.Create(contentInstance.Name ?? string.Empty);
        }
    }

    private void FinalizeContent(IContent contentInstance)
    {
        // Initializes property data before the instance is locked, because nothing can be changed
        // on it after MakeReadOnly.
        contentInstance.Property.InitializeData();

        if (contentInstance is IReadOnly readOnly)
        {
            readOnly.MakeReadOnly();
        }
    }

    private bool IsValidIdFormat(string externalId, ContentSourceModel contentSourceModel)
    {
        // With no KeyFormat, or GuidFormat.Undefined, any ID is accepted; otherwise the format's
        // IsValid decides.
        if (contentSourceModel.KeyFormat == null || contentSourceModel.KeyFormat == GuidFormat.Undefined)
        {
            return true;
        }

        return contentSourceModel.KeyFormat.IsValid(externalId);
    }
}
