/*
 * Supplies items of one graph content source by GUID: the GUIDs are split into batches, each batch
 * is mapped to external ids, the matching documents are listed from the graph service, and they
 * are built into CMS content.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Framework.Cache;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphContentSource : CachableContentSource
{
    readonly ContentSourceModel contentSourceModel;
    readonly IGraphIdMapper idMapper;
    readonly IGraphContentBuilder contentBuilder;
    readonly GraphQuery.IContentDocumentLoader graphLoader;

    public GraphContentSource(ContentSourceModel contentSourceModel, IGraphIdMapper idMapper, IGraphContentBuilder contentBuilder,
        GraphQuery.IContentDocumentLoader graphLoader, IContentCacheKeyCreator contentCacheKeyCreator,
        ISynchronizedObjectInstanceCache objectInstanceCache, IOptions<ContentOptions> contentOptions)
        : base(contentCacheKeyCreator, objectInstanceCache, contentOptions)
    {
        this.contentSourceModel = contentSourceModel;
        this.idMapper = idMapper;
        this.contentBuilder = contentBuilder;
        this.graphLoader = graphLoader;
    }

    public string Key => contentSourceModel.Key;

    /// <summary>
    /// The key, source key and source type form a slash-separated path, so each configured source
    /// gets its own search area.
    /// </summary>
    public override string SearchArea => $"graph/{Key}/{contentSourceModel.SourceKey}/{contentSourceModel.SourceType}";

    protected override async Task<IList<IContent>> GetItemsAsync(
        IEnumerable<Guid> contentGuids, 
        GetContentOptions getContentOptions, 
        CancellationToken cancellationToken = default)
    {
		return await BatchProcessor.CallInBatchesAsync<Guid, IContent>(
			contentGuids.ToList(), 
			async guids =>
		{
			// Each batch is mapped under this source's key, so GUIDs are resolved only against
			// this source's mappings.
			var mappings = idMapper.ResolveExternalIds(contentSourceModel.Key, guids);
			var documents = await graphLoader.ListAsync(
				mappings.Select(e => e.ExternalId), 
                contentSourceModel, 
                false,
                cancellationToken);
			return contentBuilder.BuildFromJson(contentSourceModel, documents, null);
		});
	}
}
