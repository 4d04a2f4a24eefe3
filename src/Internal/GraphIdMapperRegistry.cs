/*
 * Keeps a case-insensitive registry of IGraphIdMapper instances keyed by content source, and acts
 * both as a single IGraphIdMapper and as a content batch resolver over all of them. Lookups that
 * name a source key, or a content link's provider name, go straight to that source's mapper.
 * Lookups without a source go through every registered mapper, and they stop at the first hit or
 * once every requested id is found. Mappers must be registered with Register before any lookup can
 * succeed, and the concurrent dictionary lets registration and lookups run side by side.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using Dalnonix.Graph.Cms.ContentSources.Helpers;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphIdMapperRegistry(IPermanentLinkMapper permanentLinkMapper, IdentityMappingService identityMappingService) : IGraphIdMapper, IContentBatchResolver
{
    private readonly IPermanentLinkMapper _permanentLinkMapper = permanentLinkMapper;
    private readonly IdentityMappingService _identityMappingService = identityMappingService;
    /// <summary>
    /// Keyed by content source key and compared case-insensitively, so "Foo" and "foo" name the
    /// same mapper. Enumeration order over a ConcurrentDictionary is not guaranteed, and that order
    /// decides which mapper wins when several could answer.
    /// </summary>
    private readonly ConcurrentDictionary<string, IGraphIdMapper> _graphIdMappers = new ConcurrentDictionary<string, IGraphIdMapper>(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public GraphIdMapping? Resolve(ContentReference contentLink)
    {
        // 1. Prepare mapper
        if (String.IsNullOrEmpty(contentLink.ProviderName) || !_graphIdMappers.TryGetValue(contentLink.ProviderName, out var mapper))
        {
            return null;
        }

        // 2. Identify type of mapper
        if (mapper is GuidBasedGraphIdMapper guidBasedMapper)
        {
            // Guid-based mappers are answered from the permanent link table, and the link's Guid
            // is formatted with the mapper's own Format to produce the external id.
            var permanentLinkedMap = _permanentLinkMapper.Find(contentLink);
            if (permanentLinkedMap is not null)
            {
                return new GraphIdMapping(permanentLinkedMap.Guid, permanentLinkedMap.ContentReference, guidBasedMapper.Format.ToString(permanentLinkedMap.Guid));
            }
        }
        else
        {
            // Any other mapper is answered from the identity mapping service, whose entry carries
            // the content guid, the link and the external id together.
            var mappedIdentity = _identityMappingService.Get(contentLink);
            if (mappedIdentity is not null)
            {
                return new GraphIdMapping(mappedIdentity.ContentGuid, mappedIdentity.ContentLink, mappedIdentity.GetGraphId());
            }
        }

        // 3. Mapper not found
        return null;
    }

    /// <inheritdoc />
    public async Task<GraphIdMapping?> ResolveAsync(Guid contentGuid, CancellationToken cancellationToken = default)
    {
        // Asks each mapper in turn and returns the first non-null mapping, or null when no mapper
        // knows the guid.
        foreach (var contentMapper in _graphIdMappers.Values)
        {
            var result = await contentMapper.ResolveAsync(contentGuid, cancellationToken);
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public IList<GuidExternalIdMapping> ResolveExternalIds(string contentSourceKey, IEnumerable<Guid> contentGuids)
    {
        if (_graphIdMappers.TryGetValue(contentSourceKey, out var graphIdMapper))
        {
            return graphIdMapper.ResolveExternalIds(contentSourceKey, contentGuids);
        }

        return [];
    }

    /// <inheritdoc />
    public IList<GuidExternalIdMapping> ResolveAllExternalIds(IEnumerable<Guid> contentGuids)
    {
        // Shrinking set of guids still unresolved, so each mapper is asked only for what earlier
        // mappers did not find. For example, with A, B and C requested, if the first mapper
        // returns A and B, the next one is asked only for C, and the loop ends once the set is
        // empty.
        var lookup = contentGuids.ToHashSet();
        var foundDict = new Dictionary<Guid, GuidExternalIdMapping>();

        foreach (var (sourceKey, mapper) in _graphIdMappers)
        {
            foreach (var mapping in mapper.ResolveExternalIds(sourceKey, lookup))
            {
                foundDict[mapping.ContentGuid] = mapping;
                lookup.Remove(mapping.ContentGuid);
            }

            if (lookup.Count == 0)
            {
                break;
            }
        }

        return foundDict.Values.ToList();
    }

    /// <inheritdoc />
    public IEnumerable<GraphIdMapping> Resolve(string sourceKey, IEnumerable<string> externalIdentifiers, bool createIfMissing)
    {
        // Unlike the other lookups, an unknown source key is an error here rather than an empty
        // result.
        if (!_graphIdMappers.TryGetValue(sourceKey, out var mapper))
        {
            throw new InvalidOperationException($"There is no {nameof(IGraphIdMapper)} registered for key '{sourceKey}'");
        }

        return mapper.Resolve(sourceKey, externalIdentifiers, createIfMissing);
    }

    /// <inheritdoc />
    public ICollection<GraphIdMapping> Resolve(IEnumerable<string> externalIdentifiers)
    {
        var lookup = externalIdentifiers.ToHashSet();
        // Uses the same shrinking-set approach across all sources and never creates mappings. The
        // result dictionary is case-insensitive, so mappings whose external ids differ only by
        // case end up as one entry, the last one written.
        var foundDict = new Dictionary<string, GraphIdMapping>(StringComparer.OrdinalIgnoreCase);

        foreach (var (sourceKey, mapper) in _graphIdMappers)
        {
            foreach (var mapping in mapper.Resolve(sourceKey, lookup, createIfMissing: false))
            {
                foundDict[mapping.ExternalId] = mapping;
                lookup.Remove(mapping.ExternalId);
            }

            if (lookup.Count == 0)
            {
                break;
            }
        }

        return foundDict.Values;
    }

    /// <summary>
    /// Registers an <see cref="IGraphIdMapper"/>.
    /// If a mapper with the same key already exists, it will be overwritten.
    /// </summary>
    /// <param name="key">Key for the mapper, should be unique across all registered mappers.</param>
    /// <param name="graphIdMapper">Mapper to register.</param>
    public void Register(string key, IGraphIdMapper graphIdMapper)
    {
        // Replaces any mapper already under the key (compared case-insensitively) instead of
        // failing.
        _graphIdMappers.AddOrUpdate(key, graphIdMapper, (k, m) => graphIdMapper);
    }

    /// <summary>
    /// Unregisters an <see cref="IGraphIdMapper"/>.
    /// </summary>
    /// <param name="key">Key for the mapper</param>
    /// <returns>Previous registered <see cref="IGraphIdMapper"/> or null</returns>
    public IGraphIdMapper Unregister(string key)
    {
        // Returns null when nothing was registered under the key.
        _graphIdMappers.TryRemove(key, out var previous);
        return previous;
    }

    /// <inheritdoc/>
    [Obsolete("Use ResolveContent(Guid uniqueId), contentGuid is the correct naming")]
    ContentResolveResult? IContentResolver.ResolveContent(Guid contentGuid)
    {
        // Delegates to the batch overload with a one-element list and returns its only result, or
        // null.
        return ((IContentBatchResolver)this).ResolveContent([contentGuid]).FirstOrDefault();
    }

    /// <inheritdoc/>
    IEnumerable<ContentResolveResult> IContentBatchResolver.ResolveContent(IEnumerable<Guid> contentGuids)
    {
        var resolvedResults = new Dictionary<Guid, ContentResolveResult>();

        // Only guid-based mappers take part. Each later mapper is handed just the guids not yet
        // resolved, so the first mapper to resolve a guid keeps it. The async batch call is waited
        // on synchronously because this interface member is synchronous.
        foreach (var contentMapper in _graphIdMappers.Values.OfType<GuidBasedGraphIdMapper>())
        {
            var mappings = contentMapper.ResolveAsync(contentGuids.Where(guid => !resolvedResults.ContainsKey(guid))).GetAwaiter().GetResult();
            foreach (var mapping in mappings)
            {
                resolvedResults[mapping.ContentGuid] = new ContentResolveResult
                {
                    ContentLink = mapping.ContentLink,
                    UniqueID = mapping.ContentGuid,
                };
            }
        }

        return resolvedResults.Values;
    }

    /// <inheritdoc/>
    [Obsolete("Use ResolveContent(Guid uniqueId), contentGuid is the correct naming")]
    ContentResolveResult? IContentResolver.ResolveContent(ContentReference contentLink)
    {
        // Resolution by content link always yields null here, and the batch overload below always
        // yields an empty list.
        return null;
    }

    /// <inheritdoc/>
    IEnumerable<ContentResolveResult> IContentBatchResolver.ResolveContent(IEnumerable<ContentReference> contentLinks)
    {
        return [];
    }
}

/// <summary>
/// Links one content item's guid and content link to its external id, and as a record struct it
/// compares by value.
/// </summary>
internal readonly record struct GraphIdMapping(Guid ContentGuid, ContentReference ContentLink, string ExternalId);

internal readonly record struct GuidExternalIdMapping(Guid ContentGuid, string ExternalId);
