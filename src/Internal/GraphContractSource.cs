/*
 * Supplies contract content by GUID for a global contract model: the GUIDs are split into batches,
 * each batch is mapped to external ids by every registered id mapper, the matching documents are
 * listed from Graph under the contract's source type, and they are built as contract content.
 */
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Framework.Cache;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphContractSource(
    ContentSourceModel contentSourceModel,
    GraphIdMapperRegistry graphIdMapperRegistry,
    IGraphContentBuilder contentBuilder,
    IContentDocumentLoader graphLoader,
    IContentCacheKeyCreator contentCacheKeyCreator,
    ISynchronizedObjectInstanceCache objectInstanceCache,
    IOptions<ContentOptions> contentOptions)
    : CachableContentSource(contentCacheKeyCreator, objectInstanceCache, contentOptions)
{
    public override string SearchArea => $"{contentSourceModel.Type}/{contentSourceModel.Key}/{contentSourceModel.SourceKey}/{contentSourceModel.SourceType}";

    protected override async Task<IList<IContent>> GetItemsAsync(
        IEnumerable<Guid> contentGuids,
        GetContentOptions getContentOptions,
        CancellationToken cancellationToken = default)
    {
        return await BatchProcessor.CallInBatchesAsync<Guid, IContent>(
            contentGuids.ToList(),
            async guids =>
            {
                // Items of any source that implements the contract can be asked for, so every
                // registered mapper is asked for the external ids.
                var mappings = graphIdMapperRegistry.ResolveAllExternalIds(guids);
                var documents = await graphLoader.ListAsync(
                    mappings.Select(e => e.ExternalId),
                    contentSourceModel,
                    false,
                    cancellationToken);
                return contentBuilder.BuildFromJson(contentSourceModel, documents);
            });
    }
}
