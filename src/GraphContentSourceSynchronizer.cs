/*
 * Re-resolves the CMS content type of every registered content source of type graph, so sources
 * saved before the global contracts existed take them up.
 */
using EPiServer.ContentSources;
using Dalnonix.Graph.Cms.ContentSources.Internal;

namespace Dalnonix.Graph.Cms.ContentSources;

internal class GraphContentSourceSynchronizer(
    IContentSourceRegistry contentSourceRegistry,
    IContentSourceResolver contentSourceResolver) : IGraphContentSourceSynchronizer
{
    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        var graphSources = contentSourceRegistry.ListModel(ListContentSourceModelOptions.Default)
            .Where(m => GraphContentSourceProvider.GraphType.Equals(m.Type, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var contentSourceModel in graphSources)
        {
            await contentSourceResolver.ResolveContentTypeAsync(contentSourceModel, false, null!, SkipContentSourceValidation.No, cancellationToken);
        }
    }
}
