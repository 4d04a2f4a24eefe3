/*
 * Maps GUID-keyed entries of one external content source to CMS content references and back. The
 * async resolvers format the requested GUIDs with the source's key format and load the matching
 * documents in batches. They then read each item's mapped Id property, parse it back to a GUID and
 * give it a content reference. GetUniqueContentLink derives that reference from the GUID's hash
 * code and probes the shared permanent link register for a free or matching slot, then registers
 * it. The string-based Resolve reuses existing registrations and registers new ones only when
 * asked to create them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Internal;

using Microsoft.Extensions.Logging;

using Dalnonix.Graph.Cms.ContentSources.GraphQuery;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GuidBasedGraphIdMapper : IGraphIdMapper
{
    private readonly ContentSourceModel contentSourceModel;
    private readonly IContentDocumentLoader _contentDocumentLoader;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly IPermanentLinkMapRegister _permanentLinkMapRegister;
    private readonly ILogger<GuidBasedGraphIdMapper> _logger;

    public GuidBasedGraphIdMapper(
        ContentSourceModel contentSourceModel,
        IContentDocumentLoader contentDocumentLoader,
        IPermanentLinkMapper permanentLinkMapper,
        IPermanentLinkMapRegister permanentLinkMapRegister,
        ILogger<GuidBasedGraphIdMapper> logger)
    {
        this.contentSourceModel = contentSourceModel;
        this._contentDocumentLoader = contentDocumentLoader;
        this._permanentLinkMapper = permanentLinkMapper;
        this._permanentLinkMapRegister = permanentLinkMapRegister;
        this._logger = logger;
    }

    /// <summary>
    /// Every formatting and parsing step below goes through this format, so the ids sent and the
    /// ids read back must share it.
    /// </summary>
    public GuidFormat Format => contentSourceModel.KeyFormat;

    public GraphIdMapping? Resolve(ContentReference contentLink)
    {
        return default;
    }

    public async Task<GraphIdMapping?> ResolveAsync(Guid contentGuid, CancellationToken cancellationToken = default)
    {
        var results = await ResolveAsync([contentGuid], cancellationToken);
        // Yields null when the single GUID produced no mapping, including when loading failed.
        return results.FirstOrDefault();
    }

    public async Task<IEnumerable<GraphIdMapping>> ResolveAsync(IEnumerable<Guid> contentGuids, CancellationToken cancellationToken = default)
    {
        async Task<IEnumerable<GraphIdMapping>> GetMappingsAsync(IEnumerable<Guid> guids)
        {
            var mappings = new List<GraphIdMapping>();

            // Read before the try block, so a failure fetching the Id mapping is not turned into
            // the logged empty result.
            var guidIdProperty = contentSourceModel.PropertyMappings["Id"];

            try
            {
                var response = await _contentDocumentLoader.ListAsync(guids.Select(g => Format.ToString(g)), contentSourceModel, true, cancellationToken);

                var items = response
                            .GetPropertyOrThrow("data", true)
                            .GetPropertyOrThrow(contentSourceModel.SourceType, true)
                            .GetPropertyOrThrow("items", true)
                            .EnumerateArray();

                foreach (var item in items)
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var id = item.GetPropertyOrThrow(guidIdProperty, true).GetString();

                    // Items without an id are skipped silently, unlike unparsable ids, which are
                    // logged below.
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    if (Format.TryParse(id, out var guid))
                    {
                        // Registers the link as a side effect, since register defaults to true.
                        var contentReference = GetUniqueContentLink(guid);

                        mappings.Add(new GraphIdMapping(guid, contentReference, id));
                    }
                    else
                    {
                        _logger.NotGuidParsable(contentSourceModel.SourceKey, Format.ToString(), id);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure drops the whole batch, including mappings already collected, rather
                // than returning a partial list.
                _logger.ResolveFailure(contentSourceModel.SourceKey, ex);
                return Enumerable.Empty<GraphIdMapping>();
            }

            return mappings;
        }

        return await BatchProcessor.CallInBatchesAsync(contentGuids.ToList(), GetMappingsAsync);
    }

    public IList<GuidExternalIdMapping> ResolveExternalIds(string contentSourceKey, IEnumerable<Guid> contentGuids)
    {
        // Keys are compared ignoring case, and a different source gets an empty list.
        if (contentSourceModel.Key.Equals(contentSourceKey, StringComparison.OrdinalIgnoreCase) == false)
        {
            return new List<GuidExternalIdMapping>();
        }

        return contentGuids
            .Select(g => new GuidExternalIdMapping(g, Format.ToString(g)))
            .ToList();
    }

    private ContentReference GetUniqueContentLink(Guid contentGuid, bool register = true)
    {
        // Probing starts at the GUID's hash code and walks upward past slots held by other GUIDs.
        // It stops at a free slot or one already holding this GUID, so the same GUID keeps the
        // same reference. For example, if the hash is 42, slot 42 belongs to another GUID and 43
        // is free, the result is 43.
        ContentReference contentReference = new ContentReference(contentGuid.GetHashCode(), contentSourceModel.Key);
        var item = _permanentLinkMapRegister.GetExisting(contentReference);
        while (item != null && item.Guid != contentGuid)
        {
            contentReference = new ContentReference(contentReference.ID + 1, contentSourceModel.Key);
            item = _permanentLinkMapRegister.GetExisting(contentReference);
        }

        if (register)
        {
            _permanentLinkMapRegister.Register(new PermanentLinkMap(contentGuid, contentReference));
        }

        return contentReference;
    }

    /// <summary>
    /// As an iterator, this runs nothing and throws nothing until the result is enumerated.
    /// </summary>
    public IEnumerable<GraphIdMapping> Resolve(string sourceKey, IEnumerable<string> externalIdentifiers, bool createIfMissing)
    {
        foreach (var identifier in externalIdentifiers)
        {
            // An unparsable id aborts enumeration when creation was requested and is skipped
            // otherwise.
            if (Format.TryParse(identifier, out var guid) == false)
            {
                if (createIfMissing)
                {
                    throw new NotSupportedException($"The provided id '{identifier}' could not be parsed as a Guid.");
                }

                continue;
            }

            if (_permanentLinkMapRegister.Exist(guid))
            {
                var existingMapping = _permanentLinkMapper.Find(guid);
                // An id that is present in the register but not found by the mapper is skipped.
                if (existingMapping == null)
                {
                    continue;
                }

                yield return new GraphIdMapping(existingMapping.Guid, existingMapping.ContentReference, Format.ToString(guid));
                continue;
            }

            // Without createIfMissing the reference is computed but not registered, so a later
            // call may pick a different slot if another GUID registers first.
            var newContentLink = GetUniqueContentLink(guid, createIfMissing);

            yield return new GraphIdMapping(guid, newContentLink, Format.ToString(guid));
        }
    }
}
