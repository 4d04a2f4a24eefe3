/*
 * Adapts graph sources to the CMS content source framework and its editing UI. Initialization has
 * the resolver create the source, then registers a content provider, a search provider and an id
 * mapper for it; uninitialization and deprovisioning undo these by key, passing false and true
 * respectively to the id mapper removal. Listing sources, schema lookup and content type
 * resolution are passed straight through.
 */
using EPiServer.ContentSources;
using EPiServer.ContentSources.Schemas;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphContentSourceProvider : 
    IContentSourceProvider, 
    IContentSourceUIProvider
{
    readonly IGraphSourceLoader graphSourceLoader;
    readonly IContentSourceResolver contentSourceResolver;

    /// <summary>
    /// Exposed as SupportedType, which names the source type this provider handles.
    /// </summary>
    internal const string GraphType = "graph";

    public GraphContentSourceProvider(IGraphSourceLoader graphSourceLoader, IContentSourceResolver contentSourceResolver)
	{
        this.graphSourceLoader = graphSourceLoader;
        this.contentSourceResolver = contentSourceResolver;
    }

    #region IContentSourceProvider
    public string SupportedType => GraphType;

    public string Title => "Graph";

    public string Description => "Imports schemas from graph.";

    public Task<IContentSource> InitializeAsync(ContentSourceModel contentSourceModel, CancellationToken cancellationToken = default)
    {
        // The created source is returned to the caller and handed to both the content and search
        // provider registrations, so all three share one instance.
        var contentSource = contentSourceResolver.CreateContentSource(contentSourceModel, false);
		contentSourceResolver.CreateAndRegisterContentProvider(contentSourceModel, contentSource);
        contentSourceResolver.CreateAndRegisterSearchProvider(contentSourceModel, contentSource);
        contentSourceResolver.CreateAndRegisterIdMapper(contentSourceModel);

		return Task.FromResult(contentSource);
    }

    public Task UninitializeAsync(IContentSource contentSource, CancellationToken cancellationToken = default)
    {
        contentSourceResolver.UnregisterSearchProvider(contentSource);

        // Sources of other types still lose their search provider, but only a GraphContentSource
        // exposes the Key needed to unregister the content provider and id mapper.
        if (contentSource is GraphContentSource graphContentSource)
        {
            contentSourceResolver.UnregisterContentProvider(graphContentSource.Key);
            contentSourceResolver.UnregisterIdMapper(graphContentSource.Key, false);
        }

		return Task.CompletedTask;
    }

    /// <summary>
    /// Works from the model, so no live source is needed, and unlike uninitialization it leaves the
    /// search provider registered.
    /// </summary>
    public Task DeprovisionAsync(ContentSourceModel contentSourceModel, CancellationToken cancellationToken = default)
    {
        contentSourceResolver.UnregisterContentProvider(contentSourceModel.Key);
        contentSourceResolver.UnregisterIdMapper(contentSourceModel.Key, true);
        return Task.CompletedTask;
    }
    #endregion

    #region IContentSourceUIProvider
    public virtual async Task<IEnumerable<SourceSchemaReference>> ListSourcesAsync(
        CancellationToken cancellationToken = default)
    {
        return await graphSourceLoader.ListSourcesAsync(cancellationToken);
    }

    public async Task<SourceSchema> GetSourceSchemaAsync(string sourceId, CancellationToken cancellationToken = default)
    {
        return await contentSourceResolver.GetSourceSchemaAsync(sourceId, cancellationToken);
    }

    public async Task<ContentType> ResolveContentTypeAsync(
        ContentSourceModel contentSourceModel, 
        SkipContentSourceValidation skipValidation,
        CancellationToken cancellationToken = default)
    {
		// Passes false and null through to the resolver, forwarding only the caller's
		// skip-validation choice.
		return await contentSourceResolver.ResolveContentTypeAsync(
            contentSourceModel, false, null, skipValidation, cancellationToken);
	}
    #endregion
}
