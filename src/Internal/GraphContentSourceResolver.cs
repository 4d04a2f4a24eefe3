/*
 * Turns a content source model that points at a type in an external content graph into a saved CMS
 * content type. It also creates and registers the content provider, search provider and ID mapper
 * that serve that source. ResolveContentTypeAsync is the main path: it loads or creates a writable
 * content type and introspects the graph source. It then attaches graph contracts and walks the
 * mapped and declared properties, creating or reusing block types for nested object properties and
 * collecting every touched type in one list. For non-contract sources a GraphSyncState travels in
 * the context so that sibling sources sharing base types are rebuilt in the same pass and
 * properties no longer produced are pruned. All validation runs before the single Save of the
 * collected list, so a thrown ValidationException means no content type is saved.
 */
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using EPiServer.ContentBindings;
using EPiServer.ContentSources;
using EPiServer.ContentSources.Schemas;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.Framework.Cache;
using EPiServer.Shell.Search;
using EPiServer.Validation;
using EPiServer.Web;
using EPiServer.Web.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Holds only injected services and the reference property handler; all per-call state travels in
/// GraphProcessContext records that are copied with `with` as processing narrows to a sibling
/// source or a nested block.
/// </summary>
internal class GraphContentSourceResolver : IContentSourceResolver
{
    private readonly IContentProviderManager _contentProviderManager;
    private readonly GraphSearchProviderFactory _graphSearchProviderFactory;
    /// <summary>
    /// Backs the identity-based ID mapper and is also used directly to delete a source's mapped
    /// identities when its mapper is unregistered.
    /// </summary>
    private readonly IdentityMappingService _identityMappingService;
    /// <summary>
    /// Shared with every content source built by CreateContentSource and keyed by content source
    /// key, so registering and unregistering here changes how existing sources resolve IDs.
    /// </summary>
    private readonly GraphIdMapperRegistry _graphIdMapperRegistry;
    private readonly IContentDocumentLoader _contentDocumentLoader;
    private readonly IGraphContentBuilder _graphContentBuilder;
    private readonly SearchProviderRegistry _searchProviderRegistry;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly IPermanentLinkMapRegister _permanentLinkMapRegister;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly ITypeIntrospector _typeIntrospector;
    private readonly IPropertyDefinitionTypeRepository _propertyDefinitionTypeRepository;
    /// <summary>
    /// Maps a CLR type to a CMS property definition type; an unresolved type becomes a validation
    /// error in ResolvePropertyDefinitionType.
    /// </summary>
    private readonly IGraphBackingTypeResolver _backingTypeResolver;
    private readonly IContentCacheKeyCreator _contentCacheKeyCreator;
    private readonly ISynchronizedObjectInstanceCache _objectInstanceCache;
    private readonly IOptions<ContentOptions> _contentOptions;
    /// <summary>
    /// Listed both to find sibling sources that share a graph source and type family, and to supply
    /// the existing sources that validation runs against.
    /// </summary>
    private readonly IContentSourceRegistry _contentSourceRegistry;
    /// <summary>
    /// Reports content binding property mappings that the changed types would break; used only in
    /// the sync path.
    /// </summary>
    private readonly IContentBindingImpactAnalyzer _contentBindingImpactAnalyzer;
    private readonly IContextValidationService _validationService;
    /// <summary>
    /// Together with the model repository below, supplies the property names that a content type
    /// base declares in code, which pruning must never remove.
    /// </summary>
    private readonly IContentTypeBaseResolver _contentTypeBaseResolver;
    private readonly IContentTypeModelRepository _contentTypeModelRepository;
    /// <summary>
    /// Kept so that a fresh typed logger can be handed to each GUID-based ID mapper when it is
    /// registered.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    private readonly ILogger<GraphContentSourceResolver> _logger;
    /// <summary>
    /// Gets the first chance at every graph property; when it claims one, no block type is derived
    /// for it.
    /// </summary>
    private readonly GraphReferencePropertyHandler _referencePropertyHandler;

    public GraphContentSourceResolver(
        IContentProviderManager contentProviderManager,
        GraphSearchProviderFactory graphSearchProviderFactory,
        IdentityMappingService identityMappingService,
        GraphIdMapperRegistry graphIdMapperRegistry,
        IContentDocumentLoader contentDocumentLoader,
        IGraphContentBuilder graphContentBuilder,
        SearchProviderRegistry searchProviderRegistry,
        IPermanentLinkMapper permanentLinkMapper,
        IPermanentLinkMapRegister permanentLinkMapRegister,
        IContentTypeRepository contentTypeRepository,
        ITypeIntrospector typeIntrospector,
        IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository,
        IGraphBackingTypeResolver backingTypeResolver,
        IContentCacheKeyCreator contentCacheKeyCreator,
        ISynchronizedObjectInstanceCache objectInstanceCache,
        IOptions<ContentOptions> contentOptions,
        IContentSourceRegistry contentSourceRegistry,
        IContentBindingImpactAnalyzer contentBindingImpactAnalyzer,
        IContextValidationService validationService,
        IContentTypeBaseResolver contentTypeBaseResolver,
        IContentTypeModelRepository contentTypeModelRepository,
        ILoggerFactory loggerFactory)
    {
        _contentProviderManager = contentProviderManager;
        _graphSearchProviderFactory = graphSearchProviderFactory;
        _identityMappingService = identityMappingService;
        _graphIdMapperRegistry = graphIdMapperRegistry;
        _contentDocumentLoader = contentDocumentLoader;
        _graphContentBuilder = graphContentBuilder;
        _searchProviderRegistry = searchProviderRegistry;
        _permanentLinkMapper = permanentLinkMapper;
        _permanentLinkMapRegister = permanentLinkMapRegister;
        _contentTypeRepository = contentTypeRepository;
        _typeIntrospector = typeIntrospector;
        _propertyDefinitionTypeRepository = propertyDefinitionTypeRepository;
        _backingTypeResolver = backingTypeResolver;
        _contentCacheKeyCreator = contentCacheKeyCreator;
        _objectInstanceCache = objectInstanceCache;
        _contentOptions = contentOptions;
        _contentSourceRegistry = contentSourceRegistry;
        _contentBindingImpactAnalyzer = contentBindingImpactAnalyzer;
        _validationService = validationService;
        _contentTypeBaseResolver = contentTypeBaseResolver;
        _contentTypeModelRepository = contentTypeModelRepository;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<GraphContentSourceResolver>();
        // Built here from the same repositories rather than injected, so it sees the same content
        // type and property type data as the rest of this class.
        _referencePropertyHandler = new GraphReferencePropertyHandler(
            propertyDefinitionTypeRepository,
            contentTypeRepository);
    }

    /// <summary>
    /// Both branches receive identical dependencies and differ only in the concrete source class.
    /// </summary>
    public IContentSource CreateContentSource(ContentSourceModel contentSourceModel, bool isContract)
    {
        return isContract
            ? new GraphContractSource(contentSourceModel, _graphIdMapperRegistry, _graphContentBuilder, _contentDocumentLoader, _contentCacheKeyCreator, _objectInstanceCache, _contentOptions)
            : new GraphContentSource(contentSourceModel, _graphIdMapperRegistry, _graphContentBuilder, _contentDocumentLoader, _contentCacheKeyCreator, _objectInstanceCache, _contentOptions);
    }

    public void CreateAndRegisterContentProvider(ContentSourceModel contentSourceModel, IContentSource contentSource)
    {
        // The provider wraps the given source, so the source must already have been created by
        // CreateContentSource.
        var contentProvider = new GraphContentProvider(contentSource, _permanentLinkMapper);
        // The content source key becomes the provider name, and the same key is what
        // UnregisterContentProvider later looks up; no extra configuration values are passed.
        contentProvider.Initialize(contentSourceModel.Key, new NameValueCollection());
        _contentProviderManager.ProviderMap.AddProvider(contentProvider);
    }

    public void CreateAndRegisterSearchProvider(ContentSourceModel contentSourceModel, IContentSource contentSource)
    {
        // The provider is bound to the source's SearchArea, which is also the only thing
        // UnregisterSearchProvider uses to find it again.
        var searchProvider = _graphSearchProviderFactory.Create(contentSource.SearchArea, contentSourceModel);
        _searchProviderRegistry.Register(searchProvider);
    }

    public void CreateAndRegisterIdMapper(ContentSourceModel contentSourceModel)
    {
        // A source with a KeyFormat other than Undefined gets a GUID-based mapper; a null or
        // Undefined format falls back to stored identity mappings.
        IGraphIdMapper newIdMapper =
            contentSourceModel.KeyFormat is not null && contentSourceModel.KeyFormat != GuidFormat.Undefined
                ? new GuidBasedGraphIdMapper(contentSourceModel, _contentDocumentLoader, _permanentLinkMapper, _permanentLinkMapRegister, _loggerFactory.CreateLogger<GuidBasedGraphIdMapper>())
                : new MappedIdentityGraphIdMapper(_identityMappingService);

        // Registered under the content source key, the same key UnregisterIdMapper and the content
        // sources use for lookup.
        _graphIdMapperRegistry.Register(contentSourceModel.Key, newIdMapper);
    }

    public void UnregisterContentProvider(string key)
    {
        // When deleted, no provider registered
        var existingProvider = _contentProviderManager.ProviderMap.GetProvider(key) as GraphContentProvider;
        // Cached pages are cleared while the provider is still in the map, before it is removed by
        // its own ProviderKey.
        existingProvider?.ClearProviderPagesFromCache();

        if (existingProvider is not null)
        {
            _contentProviderManager.ProviderMap.RemoveProvider(existingProvider.ProviderKey);
        }
    }

    public void UnregisterSearchProvider(IContentSource contentSource)
    {
        // Areas are compared ignoring case and only the first matching provider is removed.
        var existingSearchProvider = _searchProviderRegistry.List().FirstOrDefault(p => p.Area.Equals(contentSource.SearchArea, StringComparison.OrdinalIgnoreCase));
        if (existingSearchProvider is not null)
        {
            _searchProviderRegistry.Unregister(existingSearchProvider);
        }
    }

    public void UnregisterIdMapper(string key, bool removeMappedIdentities)
    {
        // The mapper registration is always dropped; stored identities are deleted only when the
        // caller asks for it.
        _graphIdMapperRegistry.Unregister(key);

        if (removeMappedIdentities)
        {
            var mappedIdentities = _identityMappingService.List(key);
            // Every identity listed under the key is deleted by its ContentGuid in one call.
            _identityMappingService.Delete(mappedIdentities.Select(m => m.ContentGuid));
        }
    }

    /// <summary>
    /// Describes a graph source as a schema: one TypeSchema per content type with its transitive
    /// base types inlined, plus one TypeSchema per property type.
    /// </summary>
    public async Task<SourceSchema> GetSourceSchemaAsync(string sourceId, CancellationToken cancellationToken = default)
    {
        var contentTypes = await _typeIntrospector.GetContentTypesAsync(sourceId, cancellationToken);
        var propertyTypes = await _typeIntrospector.GetPropertyTypesAsync(sourceId, cancellationToken);
        // ToDictionary throws if two content types share a name; the second tuple slot starts as
        // null for every entry.
        var contentTypeLookup = contentTypes.ToDictionary(c => c.Name, c => (c, (TypeSchema)null!));

        // Depth-first walk over base-type names: for each name found in the lookup it yields that
        // type's schema followed by all of its own bases; unknown names, and names already on the
        // walk's path (types that list each other as bases), are skipped. Example: A extends B and
        // B extends C, so walking ["B"] yields B (whose BaseTypes is [C]) and then C.
        var path = new HashSet<string>();
        IEnumerable<TypeSchema> GetNestedTypes(IEnumerable<string> baseTypes)
        {
            foreach (var name in baseTypes)
            {
                if (contentTypeLookup.TryGetValue(name, out var type) && path.Add(name))
                {
                    var (gct, contentSourceType) = type;
                    // The bases are computed before the schema is built so the schema's BaseTypes
                    // holds them, and they are yielded again afterwards to flatten the whole
                    // chain.
                    var nestedTypes = GetNestedTypes(gct.ContentType).ToArray();
                    path.Remove(name);
                    if (contentSourceType != null)
                    {
                        yield return contentSourceType;
                    }
                    else
                    {
                        contentSourceType = new TypeSchema
                        {
                            Key = gct.Name,
                            Abstract = gct.Abstract,
                            BaseTypes = nestedTypes,
                            Description = gct.HelpText,
                            Properties = gct.Properties.Select(kv => new PropertySchema(kv.Key, new TypeReference(kv.Value.Type), kv.Value.Searchable, kv.Value.Index)).ToArray()
                        };
                        yield return contentSourceType;
                    }

                    foreach (var @base in nestedTypes)
                    {
                        yield return @base;
                    }
                }
            }
        }

        // Builds one schema per content type in introspection order; each type's flattened bases
        // are deduplicated by key, keeping the first occurrence.
        var schemaTypes = new List<TypeSchema>();
        foreach (var contentType in contentTypes)
        {
            TypeSchema ct = null;
            if (contentTypeLookup.TryGetValue(contentType.Name, out var contentTypeInfo) && contentTypeInfo.Item2 != null)
            {
                ct = contentTypeInfo.Item2;
            }
            else
            {
                ct = new TypeSchema
                {
                    Key = contentType.Name,
                    Abstract = contentType.Abstract,
                    BaseTypes = GetNestedTypes(contentType.ContentType).DistinctBy(t => t.Key).ToArray(),
                    Description = contentType.HelpText,
                    Properties = contentType.Properties.Select(kv => new PropertySchema(kv.Key, new TypeReference(kv.Value.Type), kv.Value.Searchable, kv.Value.Index)).ToArray()
                };
            }

            schemaTypes.Add(ct);
        }

        // Property types carry only key, description and properties; no base types or abstract
        // flag are set for them.
        return new SourceSchema
        {
            Key = sourceId,
            ContentTypes = schemaTypes,
            PropertyTypes = propertyTypes.Select(gct => new TypeSchema
            {
                Key = gct.Name,
                Description = gct.HelpText,
                Properties = gct.Properties.Select(kv => new PropertySchema(kv.Key, new TypeReference(kv.Value.Type), kv.Value.Searchable, kv.Value.Index)).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// Builds or updates the CMS content type for one content source, including every block type
    /// its object properties need, validates the result and saves all changed types in one call.
    /// Contract sources skip sibling sync, pruning and binding checks.
    /// </summary>
    public async Task<ContentType> ResolveContentTypeAsync(ContentSourceModel contentSourceModel,
        bool isContract,
        Type modelType,
        SkipContentSourceValidation skipValidation,
        CancellationToken cancellationToken = default)
    {
        // Names follow "Type:SourceType"; for example a source of Type "graph" and SourceType
        // "Article" maps to "graph:Article".
        var contentTypeName = contentSourceModel.Type + ":" + contentSourceModel.SourceType;
        // A lookup by name is tried first and by the model's ContentTypeGuid only when no type has
        // that name; edits are made on a writable clone.
        var existingContentType = _contentTypeRepository.Load(contentTypeName) ?? (contentSourceModel.ContentTypeGuid == null ? null : _contentTypeRepository.Load(contentSourceModel.ContentTypeGuid.Value));
        ContentType? cmsContentType = existingContentType?.CreateWritableClone();

        // Fails when an existing type differs in name casing, GUID or Source from the model;
        // creates a new type when none was found.
        cmsContentType = EnsureContentType(contentSourceModel,
                                            contentTypeName,
                                            isContract,
                                            modelType,
                                            cmsContentType);

        // Throws a ValidationException when the graph source or its source type cannot be found.
        var context = await GetGraphContentTypeDetailsAsync(contentSourceModel, cancellationToken);
        // Sync state is attached only for non-contract sources; it starts tracking the primary
        // content type.
        context = context with { SkipContentSourceValidation = skipValidation, Sync = isContract ? null : new GraphSyncState(cmsContentType) };
        // Contract types do not carry graph contracts themselves; only concrete content types do.
        if (!cmsContentType.IsContract)
        {
            ApplyContracts(context, cmsContentType);
        }

        // The returned list starts with the primary type and gains every block type that was
        // created or reused while walking properties.
        var changedTypes = BuildContentTypes(context, cmsContentType);

        // Sync related content sources after the full primary hierarchy has been built, so that
        // the shared surface they are validated against includes the nested block types.
        if (context.Sync is not null)
        {
            var updatedContentSources = SyncContentSourcesSharingBaseTypes(context, changedTypes);

            // Pruning runs after sync so that properties produced for shared block types by any
            // sibling pass still count as produced.
            RemoveUnproducedProperties(context.Sync);

            ValidateContentSources(contentSourceModel, updatedContentSources);
            await EnsureNoPropertyBindingIsInvalidatedAsync(contentSourceModel, changedTypes, cancellationToken);
        }

        // The single save point: nothing is written if any step above threw.
        _contentTypeRepository.Save(changedTypes);

        return cmsContentType;
    }

    /// <summary>
    /// Finds other content sources of the same Type and SourceKey whose graph type is, or extends,
    /// a type in the primary hierarchy, and rebuilds their content types into the shared list.
    /// Returns the updated models so they can be validated afterwards.
    /// </summary>
    private List<ContentSourceModel> SyncContentSourcesSharingBaseTypes(GraphProcessContext context, List<ContentType> contentTypes)
    {
        // A list copy so the same materialised graph types, and their flattened base lists, are
        // reused for every sibling.
        var graphContentTypes = context.GraphContentTypes.ToList();
        var sourceTypeNames = graphContentTypes.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        // The primary type's flattened base names plus its own name, kept only if they are graph
        // types in this source and their global contract name equals the name itself.
        var contentTypeNamesInHierarchy = context.ProcessContentType.ContentType
            .Append(context.ProcessContentType.Name)
            .Where(t => sourceTypeNames.Contains(t) && GraphTypeNameMapper.MapToGlobalContractTypeName(t) == t)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (contentTypeNamesInHierarchy.Count == 0)
        {
            return [];
        }

        var updatedContentSources = new List<ContentSourceModel>();
        foreach (var contentSource in _contentSourceRegistry.ListModel(ListContentSourceModelOptions.Default))
        {
            // Skips sources of another Type or another graph source, and the source being saved;
            // the key comparison ignores case, the source key comparison does not.
            if (!contentSource.Type.Equals(context.ContentSourceModel.Type, StringComparison.OrdinalIgnoreCase)
                || !contentSource.SourceKey.Equals(context.ContentSourceModel.SourceKey, StringComparison.Ordinal)
                || contentSource.Key.Equals(context.ContentSourceModel.Key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An exact-case match on the source type is preferred over a case-insensitive one.
            var existingSourceType = graphContentTypes.FirstOrDefault(c => c.Name.Equals(contentSource.SourceType, StringComparison.Ordinal))
                ?? graphContentTypes.FirstOrDefault(c => c.Name.Equals(contentSource.SourceType, StringComparison.OrdinalIgnoreCase));
            if (existingSourceType == null)
            {
                continue;
            }

            // Mutates the shared graph type so its ContentType list holds transitive bases, which
            // the hierarchy test below needs.
            FlattenContentTypeHierarchy(existingSourceType, graphContentTypes);
            var contentTypeName = contentSource.GenerateContentTypeName();

            // Only sources whose type is, or extends, a type in the primary hierarchy are synced.
            if (!contentTypeNamesInHierarchy.Contains(existingSourceType.Name)
                && !existingSourceType.ContentType.Any(contentTypeNamesInHierarchy.Contains))
            {
                continue;
            }

            // A sibling whose content type is already in the list was built earlier in this pass
            // and is not built twice.
            if (contentTypes.Any(c => c.Name.Equals(contentTypeName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var existingContentType = _contentTypeRepository.Load(contentTypeName) ?? (contentSource.ContentTypeGuid == null ? null : _contentTypeRepository.Load(contentSource.ContentTypeGuid.Value));
            ContentType updatedContentType = existingContentType?.CreateWritableClone();
            // Siblings whose content type has never been saved are left alone; only existing types
            // are resynced.
            if (updatedContentType is null)
            {
                continue;
            }

            // The mappings are copied into a new case-insensitive dictionary so writes made by
            // ApplyContracts go to the copy rather than the listed model's dictionary.
            var updatedContentSource = contentSource with
            {
                PropertyMappings = new Dictionary<string, string>(contentSource.PropertyMappings, StringComparer.OrdinalIgnoreCase)
            };
            // Passing no model type keeps the sibling's existing ModelType; the consistency checks
            // still apply.
            EnsureContentType(updatedContentSource, contentTypeName, false, null, updatedContentType);
            var updatedContentSourceContext = context with
            {
                ContentSourceModel = updatedContentSource,
                ProcessContentType = existingSourceType,
                ProcessProperties = existingSourceType.Properties,
                GraphContentTypes = graphContentTypes
            };
            // Tracking before building makes the sibling subject to pruning, so properties its
            // graph type no longer produces are removed.
            context.Sync.Track(updatedContentType);
            ApplyContracts(updatedContentSourceContext, updatedContentType);
            // Added before its properties are built so nested block resolution in the same pass
            // sees it and later siblings with the same name are skipped.
            contentTypes.Add(updatedContentType);

            BuildContentTypes(updatedContentSourceContext, updatedContentType, contentTypes);
            updatedContentSources.Add(updatedContentSource);
        }

        return updatedContentSources;
    }

    /// <summary>
    /// Validates the request model first and then every synced sibling, all against the registry
    /// contents as currently listed.
    /// </summary>
    private void ValidateContentSources(ContentSourceModel contentSourceModel, IEnumerable<ContentSourceModel> syncedContentSources)
    {
        // Sync updates shared types while the content source being saved has not been written yet,
        // so validate both the request model and the synced sources afterwards.
        var existingContentSources = _contentSourceRegistry.ListModel(ListContentSourceModelOptions.Default).ToList();

        List<ValidationError> ValidateContentSource(ContentSourceModel model)
        {
            return _validationService.Validate(model, new ContentSourceValidationContext(model, existingContentSources, false)).ToList();
        }

        // All request errors are attached to the exception's Data keyed by property name; ??=
        // keeps the first error per property, and the message comes from the first error overall.
        var requestValidationErrors = ValidateContentSource(contentSourceModel);
        if (requestValidationErrors.Count > 0)
        {
            // Highlight the offending properties so the admin UI can show a field-level message.
            var validationException = new ValidationException(requestValidationErrors[0].ErrorMessage);
            foreach (var validationError in requestValidationErrors)
            {
                var propertyName = validationError.PropertyName;
                if (!string.IsNullOrEmpty(propertyName))
                {
                    validationException.Data[propertyName] ??= validationError;
                }
            }

            throw validationException;
        }

        foreach (var syncedContentSource in syncedContentSources)
        {
            // Read before validation and compared after it, so a validation run that changes the
            // sibling's KeyFormat is reported as an error.
            var keyFormat = syncedContentSource.KeyFormat;
            var syncedValidation = ValidateContentSource(syncedContentSource);
            // Only the first error of a sibling is reported, wrapped in a message that names both
            // sources.
            var updateError = syncedValidation.FirstOrDefault();
            if (updateError != null)
            {
                throw CreateValidationException(
                    $"{MakeErrorMessage(contentSourceModel)} cannot be updated from Graph, since the content source '{syncedContentSource.Key}' shares a base type with it and would no longer be valid: {updateError.ErrorMessage}",
                    "SourceType");
            }

            if (syncedContentSource.KeyFormat != keyFormat)
            {
                throw CreateValidationException(
                    $"{MakeErrorMessage(contentSourceModel)} cannot be updated from Graph, since the key format of the content source '{syncedContentSource.Key}', which shares a base type with it, would change. Save that content source first.",
                    "SourceType");
            }
        }
    }

    /// <summary>
    /// Fails with one exception that lists every content binding mapping the changed types would
    /// invalidate; returns quietly when there is none.
    /// </summary>
    private async Task EnsureNoPropertyBindingIsInvalidatedAsync(
        ContentSourceModel contentSourceModel,
        List<ContentType> contentTypes,
        CancellationToken cancellationToken)
    {
        // The changed shared base may invalidate existing content binding property mappings.
        var invalidProperties = await _contentBindingImpactAnalyzer.ListInvalidatedPropertyBindingsAsync(contentTypes, cancellationToken);
        if (invalidProperties.Count == 0)
        {
            return;
        }

        var offenders = invalidProperties.Select(b =>
            $"content binding '{b.ContentBindingDefinition.Key}' maps '{b.SourcePropertyPath}' to '{b.TargetPropertyPath}', but {DescribeInvalidation(b.Reason)}");

        throw CreateValidationException(
            MakeErrorMessage(contentSourceModel) + " cannot be updated from Graph since it would break property mappings in content bindings: " +
            string.Join("; ", offenders) + ". Remove these property mappings from the content bindings and try again.",
            "SourceType");
    }

    /// <summary>
    /// Any reason not listed explicitly is described as a type incompatibility.
    /// </summary>
    private static string DescribeInvalidation(PropertyBindingInvalidationReason reason) => reason switch
    {
        PropertyBindingInvalidationReason.MissingTargetProperty => "a mapped property would be removed",
        PropertyBindingInvalidationReason.TargetPropertyBecomesNonBlock => "a property on the mapped path would no longer be a single block",
        _ => "the mapped properties would no longer have compatible types"
    };

    /// <summary>
    /// For every tracked content type, removes definitions that no pass marked as produced, unless
    /// the type's base model declares them. Example: a tracked type has _id, Title and Summary but
    /// the graph now yields only Title; Summary is removed unless the base model defines it, while
    /// _id is always marked produced.
    /// </summary>
    private void RemoveUnproducedProperties(GraphSyncState sync)
    {
        foreach (var contentType in sync.TrackedContentTypes)
        {
            var basePropertyNames = GetBaseModelPropertyNames(contentType);

            // Materialised with ToList so the collection is not modified while it is being
            // enumerated.
            var stalePropertyNames = contentType.PropertyDefinitions
                .Where(p => !sync.IsProduced(contentType, p.Name) && !basePropertyNames.Contains(p.Name))
                .ToList();

            foreach (var stale in stalePropertyNames)
            {
                contentType.PropertyDefinitions.Remove(stale);
            }
        }
    }

    /// <summary>
    /// Returns an empty set when the base cannot be resolved to a model type or no model exists;
    /// names are compared ignoring case.
    /// </summary>
    private HashSet<string> GetBaseModelPropertyNames(ContentType contentType)
    {
        var baseModelType = _contentTypeBaseResolver.Resolve(contentType.Base);
        var baseModel = baseModelType == null ? null : _contentTypeModelRepository.GetContentTypeModel(baseModelType);
        return baseModel?.PropertyDefinitionModels
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? [];
    }

    /// <summary>
    /// Replaces the type's graph contracts with those matching its flattened base types. A global
    /// contract base forces the Name and Id mappings to those of the provisioning job item, after
    /// rejecting any other user mapping. Contracts from other sources are kept, and the result is
    /// deduplicated by GUID, or by name when the GUID is empty.
    /// </summary>
    private void ApplyContracts(GraphProcessContext context, ContentType cmsContentType)
    {
        var processContracts = new List<ContentTypeReference>();
        foreach (var typeName in context.ProcessContentType.ContentType)
        {
            // Each base name gets a "graph:" prefix and is then mapped to its global contract
            // name; only types that load and are marked as contracts are attached.
            var graphContractTypeName = GraphTypeNameMapper.MapToGlobalContractTypeName("graph:" + typeName);
            var graphContentType = _contentTypeRepository.Load(graphContractTypeName);
            if (graphContentType is { IsContract: true })
            {
                processContracts.Add(graphContentType.ToReference());
                if (graphContentType.Name.StartsWith("globalcontract", StringComparison.OrdinalIgnoreCase))
                {
                    // A user mapping for Name is accepted only if it already equals the value the
                    // global contract enforces; the Id check below works the same way.
                    if (context.ContentSourceModel.PropertyMappings.TryGetValue("Name", out var nameMapping) && !nameMapping.Equals("_itemMetadata.displayName", StringComparison.Ordinal))
                    {
                        throw CreateValidationException(
                            MakeErrorMessage(context.ContentSourceModel) + " cannot have property mappings for 'Name' since it references a global contract that already defines those mappings. Hints: use '_itemMetadata.displayName' instead.",
                            "propertyMappings.displayName");
                    }
                    if (context.ContentSourceModel.PropertyMappings.TryGetValue("Id", out var idMapping) && !idMapping.Equals("_itemMetadata.key", StringComparison.Ordinal))
                    {
                        throw CreateValidationException(
                            MakeErrorMessage(context.ContentSourceModel) + " cannot have property mappings for 'Id' since it references a global contract that already defines those mappings. Hints: use '_itemMetadata.key' instead.",
                            "propertyMappings.key");
                    }

                    // Writes into the model's mapping dictionary in place: for the primary source
                    // this is the request model, for a sibling the copy made during sync.
                    context.ContentSourceModel.PropertyMappings["Name"] = GraphGlobalContractProvisioningJob.Item.PropertyMappings["Name"];
                    context.ContentSourceModel.PropertyMappings["Id"] = GraphGlobalContractProvisioningJob.Item.PropertyMappings["Id"];
                }
            }
        }

        cmsContentType.Contracts = cmsContentType.Contracts.Where(c => !IsGraphContract(c))
            .Concat(processContracts)
            .DistinctBy(c => c.GUID != Guid.Empty ? c.GUID.ToString() : c.Name)
            .ToList();
    }

    /// <summary>
    /// A contract counts as graph-owned by the Source of its loaded content type when it has a GUID
    /// and loads; otherwise by a "graph:" or "globalcontract:" name prefix.
    /// </summary>
    private bool IsGraphContract(ContentTypeReference contract)
    {
        var contentType = contract.GUID == Guid.Empty ? null : _contentTypeRepository.Load(contract.GUID);
        var source = contentType?.Source;
        return source == null
            ? contract.Name != null && (contract.Name.StartsWith("graph:", StringComparison.OrdinalIgnoreCase) || contract.Name.StartsWith("globalcontract:", StringComparison.OrdinalIgnoreCase))
            : source.Equals("graph", StringComparison.OrdinalIgnoreCase) || source.Equals("globalcontract", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces the same shape the admin UI reads from request validation: Data keyed by the
    /// property name, holding a ValidationError with the same message.
    /// </summary>
    internal static ValidationException CreateValidationException(string message, string propertyName) =>
        new(message) { Data = { [propertyName] = new ValidationError() { ErrorMessage = message } } };

    /// <summary>
    /// Starts the result list with the root type so callers always get it back even if no block
    /// types are added.
    /// </summary>
    private List<ContentType> BuildContentTypes(GraphProcessContext context, ContentType contentType)
    {
        var createdContentTypes = new List<ContentType> { contentType };
        BuildContentTypes(context, contentType, createdContentTypes);
        return createdContentTypes;
    }

    /// <summary>
    /// Order matters: mapping paths are checked first, then mapped properties are processed, then
    /// every declared property, including ones already handled by a mapping.
    /// </summary>
    private void BuildContentTypes(GraphProcessContext context, ContentType contentType, List<ContentType> contentTypes)
    {
        ValidatePropertyMapping(context);
        EnsurePropertyMapping(context, contentType, contentTypes);
        EnsurePropertyDefinition(context, contentType, contentTypes);
    }

    /// <summary>
    /// Checks only dotted mapping paths, segment by segment. For "author.name", "author" must exist
    /// on the process type; if it has no CLR type, its element type is looked up among property
    /// types (exact case first, then ignoring case), and "name" is then looked up in that type's
    /// properties. Empty segments such as in "author..name" or "author." are rejected.
    /// </summary>
    private void ValidatePropertyMapping(GraphProcessContext context)
    {
        var contentSourceModel = context.ContentSourceModel;
        var propertiesFromGraphType = context.GraphPropertyTypes;
        foreach (var mapping in contentSourceModel.PropertyMappings)
        {
            var path = mapping.Value;
            if (path.Contains('.'))
            {
                var properties = path.Split('.');
                var currentProperties = context.ProcessContentType.Properties;
                foreach (var segment in properties)
                {
                    if (string.IsNullOrWhiteSpace(segment))
                    {
                        throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} has an invalid property mapping '{path}'. It should be in the format 'Property.SubProperty'.", path);
                    }

                    currentProperties.TryGetValue(segment, out var propertyType);
                    if (propertyType == null)
                    {
                        throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} does not contain a property named '{path}'.", path);
                    }

                    if (propertyType.GetClrType() == null)
                    {
                        var elementType = propertyType.ExtractElementType();
                        var fromGraphType = propertiesFromGraphType.FirstOrDefault(p => p.Name.Equals(elementType, StringComparison.Ordinal));
                        if (fromGraphType == null)
                        {
                            fromGraphType = propertiesFromGraphType.FirstOrDefault(p => p.Name.Equals(elementType, StringComparison.OrdinalIgnoreCase));
                            if (fromGraphType == null)
                            {
                                throw CreateValidationException(
                                    $"{MakeErrorMessage(contentSourceModel)} does not contain a property type {propertyType.Type}.", path);
                            }
                        }

                        currentProperties = fromGraphType.Properties;
                    }
                }
            }
        }
    }

    private async Task<GraphProcessContext> GetGraphContentTypeDetailsAsync(
        ContentSourceModel contentSourceModel,
        CancellationToken cancellationToken = default)
    {
        // Starts empty so the emptiness check below also covers a source that reports no types.
        IEnumerable<GraphContentType> graphContentTypes = Array.Empty<GraphContentType>();
        try
        {
            graphContentTypes = await _typeIntrospector.GetContentTypesAsync(contentSourceModel.SourceKey, cancellationToken);
        }
        catch (ContentSourceNotFoundException)
        {
            // A missing graph source becomes a validation error keyed to SourceKey instead of
            // escaping as its own exception type.
            throw CreateValidationException($"Could not load graph source with id '{contentSourceModel.SourceKey}'.", "SourceKey");
        }

        if (!graphContentTypes.Any())
        {
            throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} has no content types.", "SourceType");
        }

        // Exact-case name first, then ignoring case; no match is a validation error keyed to
        // SourceType.
        var graphContentType =
            graphContentTypes.FirstOrDefault(c => c.Name.Equals(contentSourceModel.SourceType, StringComparison.Ordinal)) ??
            graphContentTypes.FirstOrDefault(c => c.Name.Equals(contentSourceModel.SourceType, StringComparison.OrdinalIgnoreCase)) ?? throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} has no content type.", "SourceType");
        FlattenContentTypeHierarchy(graphContentType, graphContentTypes);

        var propertiesFromGraphType = await _typeIntrospector.GetPropertyTypesAsync(contentSourceModel.SourceKey, cancellationToken);

        // The process properties start as the root type's properties; a null property-type result
        // becomes an empty list.
        return new GraphProcessContext(contentSourceModel, graphContentType, graphContentType.Properties, graphContentTypes, propertiesFromGraphType ?? []);
    }

    /// <summary>
    /// Appends all transitive base names to the type's ContentType list, in place. Example: A lists
    /// [B] and B lists [C], so A's list becomes [B, C]. Names with no matching graph type stay in
    /// the list but are not expanded.
    /// </summary>
    internal static void FlattenContentTypeHierarchy(GraphContentType graphContentType, IEnumerable<GraphContentType> graphContentTypes)
    {
        var inheritedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ResolveInheritedContentTypes(graphContentTypes, graphContentType, inheritedTypes);
        graphContentType.ContentType = graphContentType.ContentType.Concat(inheritedTypes).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds each name to the visited set before recursing, so a cycle such as B extends C and C
    /// extends B ends instead of recursing forever.
    /// </summary>
    private static void ResolveInheritedContentTypes(IEnumerable<GraphContentType> graphContentTypes, GraphContentType graphContentType, HashSet<string> visited)
    {
        foreach (var contentType in graphContentType.ContentType)
        {
            if (!visited.Add(contentType))
            {
                continue;
            }

            var baseType = graphContentTypes.FirstOrDefault(c => c.Name.Equals(contentType, StringComparison.OrdinalIgnoreCase));
            if (baseType != null)
            {
                ResolveInheritedContentTypes(graphContentTypes, baseType, visited);
            }
        }
    }

    private static string MakeErrorMessage(ContentSourceModel contentSourceModel) => $"The content source '{contentSourceModel.SourceKey}' with source type '{contentSourceModel.SourceType}'";

    #region Content Type

    /// <summary>
    /// Applies the model's Base, Source and contract flag to an existing or new content type. New
    /// types start unavailable, use the model's GUID or a fresh one, and take SourceType as display
    /// name. ModelType is replaced only when one is given.
    /// </summary>
    private ContentType EnsureContentType(ContentSourceModel contentSourceModel,
                                            string contentTypeName,
                                            bool isContract,
                                            Type modelType,
                                            ContentType contentType)
    {
        EnsureContentTypeConsistency(contentSourceModel, contentTypeName, contentType);

        if (contentType is null)
        {
            contentType = new ContentType
            {
                Name = contentTypeName,
                GUID = contentSourceModel.ContentTypeGuid ?? Guid.NewGuid(),
                IsAvailable = false,
                DisplayName = contentSourceModel.SourceType,
                Source = contentSourceModel.Type,
            };
        }

        contentType.Base = contentSourceModel.ContentTypeBase;
        contentType.Source = contentSourceModel.Type;
        contentType.IsContract = isContract;

        if (modelType != null)
        {
            contentType.ModelType = modelType;
        }

        return contentType;
    }

    /// <summary>
    /// Always ensures a required string "_id" property, then processes the top-level property named
    /// by each mapping's first path segment. Example: a mapping to "headline.text" processes
    /// "headline"; a name missing from the graph type is a validation error.
    /// </summary>
    private void EnsurePropertyMapping(GraphProcessContext context, ContentType theContentType, List<ContentType> createdContentTypes)
    {
        var contentSourceModel = context.ContentSourceModel;
        var propertiesFromGraphType = context.ProcessContentType.Properties;
        UpsertPropertyDefinition(contentSourceModel, theContentType, typeof(string), "_id", true);
        context.Sync?.MarkProduced(theContentType, "_id");

        foreach (var mapping in contentSourceModel.PropertyMappings)
        {
            // Empty segments and whitespace are dropped; a value with no segment left makes First
            // throw.
            var propertyName = mapping.Value.Split(".", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).First();

            if (!propertiesFromGraphType.TryGetValue(propertyName, out var property))
            {
                throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} does not contain a property named '{propertyName}'.", propertyName);
            }

            ProcessGraphProperty(context, theContentType, createdContentTypes, property);
        }
    }

    /// <summary>
    /// Sorting with the shared comparer adds definitions in a stable order regardless of the order
    /// the graph returned them.
    /// </summary>
    private void EnsurePropertyDefinition(GraphProcessContext context, ContentType theContentType, List<ContentType> createdContentTypes)
    {
        var sortedProperties = context.ProcessProperties.Values.ToList();
        sortedProperties.Sort(GraphPropertyComparer.DefaultComparer);

        foreach (var graphProperty in sortedProperties)
        {
            ProcessGraphProperty(context, theContentType, createdContentTypes, graphProperty);
        }
    }

    /// <summary>
    /// Maps one graph property onto the content type: reference properties go to the reference
    /// handler, scalars become plain definitions, and object properties become block properties
    /// whose block type is found, synced or created, then filled recursively.
    /// </summary>
    private void ProcessGraphProperty(GraphProcessContext context, ContentType theContentType, List<ContentType> createdContentTypes, GraphProperty property)
    {
        // Marked produced before any early return, so reference-handled or skipped properties are
        // never pruned.
        context.Sync?.MarkProduced(theContentType, property.Name);

        if (_referencePropertyHandler.TryHandleReferenceProperty(context, theContentType, property))
        {
            // The reference handler owns this property, so no block property type is derived.
            return;
        }

        var clrTypeForGraphType = property.GetClrType();
        if (clrTypeForGraphType != null)
        {
            UpsertPropertyDefinition(context.ContentSourceModel, theContentType, clrTypeForGraphType, property.Name, property.IsRequired);
        }
        else
        {
            // Matched on exact element type name only; no match is a validation error keyed to the
            // property.
            var propertiesFromGraphType = GetPropertyType(context.ContentSourceModel, context.GraphPropertyTypes, property);
            var elementType = property.ExtractElementType();

            // Abstract runtime element types are renamed to their concrete form before the block
            // type name is built.
            elementType = GetConcreteElementType(propertiesFromGraphType, elementType);

            // Prefix the block CMS type name with the content source type in order to limit
            // the element type search. Do NOT prefix with the content source Key, it can be used to overwrite
            // content types and should only be used when creating a content type (new).
            var blockTypeName = $"{context.ContentSourceModel.Type}:{elementType}";
            var (theBlockType, skip) = ResolveBlockType(theContentType.Name, property.Name, createdContentTypes, blockTypeName);
            // A casing conflict was logged; the property keeps whatever definition it already had.
            if (skip)
            {
                return;
            }

            // In sync mode an existing block type, unless it is a global contract, has its own
            // properties rebuilt once per pass so shared blocks follow the graph.
            if (theBlockType != null && context.Sync is not null && !GraphTypeNameMapper.IsGlobalContract(theBlockType))
            {
                theBlockType = SyncExistingBlockType(
                    context,
                    createdContentTypes,
                    theBlockType,
                    propertiesFromGraphType);
            }

            if (theBlockType is not null)
            {
                // Block already exists or was created by an earlier iteration — update the
                // reference property but do not recurse into its sub-properties again.
                AddOrUpdateBlockPropertyDefinition(context, theContentType, property, theBlockType);
                return;
            }

            theBlockType = CreateBlockType(blockTypeName, theBlockType, elementType, context.ContentSourceModel.Type);
            // The type may have been found in the repository by alias or GUID, so duplicates are
            // checked by name and by non-empty GUID before adding.
            if (!createdContentTypes.Any(ct => ct.Name.Equals(theBlockType.Name, StringComparison.OrdinalIgnoreCase) || (theBlockType.GUID != Guid.Empty && ct.GUID == theBlockType.GUID)))
            {
                createdContentTypes.Add(theBlockType);
            }

            // Narrow ProcessProperties to the block's own sub-properties before recursing.
            var blockProcessContext = context with
            {
                ProcessProperties = propertiesFromGraphType.Properties,
            };
            EnsurePropertyDefinition(blockProcessContext, theBlockType, createdContentTypes);

            // The parent's reference property is written last, after the block type holds its own
            // properties.
            AddOrUpdateBlockPropertyDefinition(context, theContentType, property, theBlockType);
        }
    }

    /// <summary>
    /// Reuses the instance already in the list when one has the exact same name, so all edits in a
    /// pass land on one clone. Otherwise adds and tracks the block and rebuilds its properties from
    /// the graph property type.
    /// </summary>
    private ContentType SyncExistingBlockType(
        GraphProcessContext context,
        List<ContentType> createdContentTypes,
        ContentType blockType,
        GraphPropertyType propertyType)
    {
        var existingType = createdContentTypes.FirstOrDefault(c => c.Name.Equals(blockType.Name, StringComparison.Ordinal));
        if (existingType is not null)
        {
            return existingType;
        }

        createdContentTypes.Add(blockType);
        context.Sync!.Track(blockType);
        var syncContext = context with { ProcessProperties = propertyType.Properties };
        EnsurePropertyDefinition(syncContext, blockType, createdContentTypes);
        return blockType;
    }

    /// <summary>
    /// Renames only element types that are both abstract and runtime. Example: "IArticle" becomes
    /// "Article" through the first check, and "_IArticle" becomes "Article" through the second,
    /// since it does not start with "I".
    /// </summary>
    private static string GetConcreteElementType(GraphPropertyType propertiesFromGraphType, string elementType)
    {
        if (propertiesFromGraphType.Abstract && propertiesFromGraphType.IsRuntime)
        {
            // Strip interface/variant prefixes to derive the concrete block type name.
            if (elementType.StartsWith('I'))
            {
                elementType = elementType.Substring(1);
            }

            if (elementType.StartsWith("_I", StringComparison.Ordinal))
            {
                elementType = elementType.Substring(2);
            }
        }

        return elementType;
    }

    /// <summary>
    /// Returns the given type when there is one; otherwise it looks the type up by each alias, then
    /// by the resolved GUID. Only when neither finds a type does it build a new unavailable block
    /// type whose display name is the element type.
    /// </summary>
    private ContentType CreateBlockType(string blockTypeName, ContentType theBlockType, string displayName, string source)
    {
        if (theBlockType is not null)
        {
            return theBlockType;
        }

        var globalContractTypeName = GraphTypeNameMapper.MapToGlobalContractTypeName(blockTypeName);
        var blockAliases = GraphTypeNameMapper.GetTypeAliases(blockTypeName);

        // A non-empty stored GUID keeps a type's identity stable; without one, a new type gets a
        // fresh GUID.
        var storedGuid = ContentTypeGuidResolver.ResolveGuid(globalContractTypeName);
        // Try every known alias first, then fall back to the resolved GUID.
        ContentType? existingType = null;
        foreach (var alias in blockAliases)
        {
            existingType = _contentTypeRepository.Load(alias)?.CreateWritableClone();
            if (existingType is not null)
            {
                break;
            }
        }

        if (existingType is null && storedGuid != Guid.Empty)
        {
            existingType = _contentTypeRepository.Load(storedGuid)?.CreateWritableClone();
        }

        if (existingType is not null)
        {
            return existingType;
        }

        theBlockType = new ContentType()
        {
            Name = blockTypeName,
            GUID = storedGuid != Guid.Empty ? storedGuid : Guid.NewGuid(),
            Base = ContentTypeBase.Block,
            IsAvailable = false,
            DisplayName = displayName,
            Source = source
        };

        return theBlockType;
    }

    /// <summary>
    /// Throws a validation error naming the property when no property type matches its element type
    /// exactly.
    /// </summary>
    private GraphPropertyType GetPropertyType(ContentSourceModel contentSourceModel, IEnumerable<GraphPropertyType> graphPropertiesTypes, GraphProperty theProperty)
    {
        var elementType = theProperty.ExtractElementType();
        return graphPropertiesTypes.FirstOrDefault(graphPropertiesType => graphPropertiesType.Name.Equals(elementType, StringComparison.Ordinal))
               ?? throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} has no property type '{theProperty.Type}'.", theProperty.Name);
    }

    /// <summary>
    /// Outside sync, an existing definition is left alone if it already points to a block type of
    /// the same name and is rejected otherwise. In sync, it is overwritten. Required is set only
    /// for required lists, so a required single block ends up not required.
    /// </summary>
    private void AddOrUpdateBlockPropertyDefinition(GraphProcessContext context, ContentType theContentType, GraphProperty property, ContentType? theBlockType)
    {
        var existing = theContentType.PropertyDefinitions.FirstOrDefault(p => p.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase));

        if (existing != null && context.Sync == null)
        {
            if (existing.ItemTypeReference?.Name != theBlockType?.Name)
            {
                throw CreateValidationException($"The property '{property.Name}' in content type '{theContentType.Name}' has different types.", property.Name);
            }

            return;
        }

        if (existing == null)
        {
            existing = new()
            {
                Name = property.Name,
                DisplayEditUI = !property.Name.StartsWith('_')
            };
            theContentType.PropertyDefinitions.Add(existing);
        }

        existing.Name = property.Name;
        existing.Kind = property.IsList() ? PropertyDefinitionKind.List : PropertyDefinitionKind.Value;
        existing.ItemTypeReference = theBlockType.ToReference();
        existing.Type = _propertyDefinitionTypeRepository.Load(PropertyDataType.Block);
        existing.Required = property.IsRequired && property.IsList();
    }

    /// <summary>
    /// Resolves whether a block type should be reused or created, or whether the property should be skipped.
    /// Returns <c>Skip = true</c> when the caller should skip (e.g. duplicate-casing conflict).
    /// </summary>
    private (ContentType? TheBlockType, bool Skip) ResolveBlockType(
        string contentTypeName,
        string propertyName,
        IList<ContentType> blockContentTypes,
        string blockTypeName)
    {
        // The global contract name serves only to resolve a stable GUID; lookups themselves use
        // the alias list.
        var globalContractTypeName = GraphTypeNameMapper.MapToGlobalContractTypeName(blockTypeName);

        // GraphQuery historically stored type names in source-prefixed form (graph:article:topicitem). Check
        // the legacy source-prefixed form too when resolving existing content types, so the caller updates
        // any previously created block type instead of creating a duplicate with the new type-prefixed
        // wire name (graph:topicitem).
        var candidateNames = GraphTypeNameMapper.GetTypeAliases(blockTypeName).ToList();

        // Resolve a known GUID for the type, so the content type round-trips across upgrades/restarts.
        var targetGuid = ContentTypeGuidResolver.ResolveGuid(globalContractTypeName);

        // Lookup/duplicate detection: try every known wire name first. A name resolving to an
        // existing type returns it; a same-name different-casing match is a duplicate-type conflict.
        ContentType? existingContentType = null;
        foreach (var candidateName in candidateNames)
        {
            var match = _contentTypeRepository.Load(candidateName)?.CreateWritableClone();
            if (match is null)
            {
                continue;
            }

            if (!match.Name.Equals(candidateName, StringComparison.Ordinal))
            {
                _logger.DuplicateTypes(contentTypeName, propertyName, match.Name, candidateName);
                // Skip with a null type makes the caller return without touching the property
                // definition.
                return (null, true);
            }

            existingContentType = match;
            break;
        }

        if (existingContentType is null && targetGuid != Guid.Empty)
        {
            var existingByGuid = _contentTypeRepository.Load(targetGuid)?.CreateWritableClone();
            if (existingByGuid is not null)
            {
                // A GUID hit whose name matches no candidate is accepted as is; only a candidate
                // that differs from it by casing alone is treated as a conflict.
                var expectedName = candidateNames.FirstOrDefault(c => c.Equals(existingByGuid.Name, StringComparison.OrdinalIgnoreCase));
                if (expectedName is not null && !existingByGuid.Name.Equals(expectedName, StringComparison.Ordinal))
                {
                    _logger.DuplicateTypes(contentTypeName, propertyName, existingByGuid.Name, expectedName);
                    return (null, true);
                }

                existingContentType = existingByGuid;
            }
        }

        // In-memory reuse: an earlier iteration of this recursion (another property) already
        // built this block type. Match by any of the candidate names or by the target guid.
        var theBlockType = existingContentType
            ?? blockContentTypes.FirstOrDefault(b =>
                candidateNames.Contains(b.Name, StringComparer.Ordinal)
                || (targetGuid != Guid.Empty && b.GUID == targetGuid));

        // A null type with Skip false tells the caller to create the block type.
        return (theBlockType, false);
    }

    /// <summary>
    /// The definition type is resolved first, so an unresolvable type throws before the content
    /// type is changed. An existing definition is fully overwritten and loses its block item type,
    /// turning a former block property into a scalar; DisplayEditUI is set only on new definitions.
    /// Example: a string array becomes a List definition of the string definition type.
    /// </summary>
    private void UpsertPropertyDefinition(ContentSourceModel contentSourceModel, ContentType contentType, Type resolvedType, string propertyName, bool isRequired)
    {
        var existing = contentType.PropertyDefinitions.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
        var type = ResolvePropertyDefinitionType(contentSourceModel, resolvedType, propertyName);

        if (existing != null)
        {
            existing.Name = propertyName;
            existing.Kind = resolvedType.IsArray ? PropertyDefinitionKind.List : PropertyDefinitionKind.Value;
            existing.Type = type;
            existing.Required = isRequired;
            existing.ItemTypeReference = null;
        }
        else
        {
            var propertyDefinition = new PropertyDefinition
            {
                Kind = resolvedType.IsArray ? PropertyDefinitionKind.List : PropertyDefinitionKind.Value,
                Name = propertyName,
                Type = type,
                Required = isRequired,
                DisplayEditUI = !propertyName.StartsWith('_')
            };

            contentType.PropertyDefinitions.Add(propertyDefinition);
        }
    }

    /// <summary>
    /// Arrays are resolved by element type; an array without an element type, or a resolution with
    /// no definition type, is a validation error.
    /// </summary>
    private PropertyDefinitionType ResolvePropertyDefinitionType(ContentSourceModel contentSourceModel, Type resolvedType, string propertyName)
    {
        var reflectionType = resolvedType;
        if (resolvedType.IsArray)
        {
            reflectionType = resolvedType.GetElementType() ?? throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} Could not resolve property type '{resolvedType}' for property '{propertyName}'.", propertyName);
        }

        var definitionTypeResolution = _backingTypeResolver.Resolve(reflectionType);

        return definitionTypeResolution?.Type?.DefinitionType == null
            ? throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} Could not resolve property type '{resolvedType}' for property '{propertyName}'.", propertyName)
            : definitionTypeResolution.Type;
    }

    /// <summary>
    /// Checks an existing type only: its name must match exactly in casing, its GUID must equal the
    /// model's when the model has one, and its Source must equal the model's Type ignoring case. A
    /// null type passes without checks.
    /// </summary>
    private void EnsureContentTypeConsistency(ContentSourceModel contentSourceModel, string theContentTypeName, ContentType? theContentType)
    {
        if (theContentType != null)
        {
            if (!theContentType.Name.Equals(theContentTypeName, StringComparison.Ordinal))
            {
                throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} references content type '{theContentTypeName}', but there is already a content type '{theContentType.Name}' that only differs in casing.", "SourceType");
            }

            if (contentSourceModel.ContentTypeGuid.HasValue)
            {
                if (!theContentType.GUID.Equals(contentSourceModel.ContentTypeGuid))
                {
                    throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} has a content type '{theContentType.GUID}' that does not match the expected content type '{contentSourceModel.ContentTypeGuid}'", "SourceType");
                }
            }

            if (!contentSourceModel.Type.Equals(theContentType.Source, StringComparison.OrdinalIgnoreCase))
            {
                throw CreateValidationException($"{MakeErrorMessage(contentSourceModel)} has a content type '{theContentType.Name}' that has a Source '{theContentType.Source}' which is not required '{contentSourceModel.Type}'", "SourceType");
            }
        }
    }
    #endregion
}
