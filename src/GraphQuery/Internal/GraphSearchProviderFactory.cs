/*
 * Creates a search provider for one area and content source model. Those two values are passed
 * explicitly, while ActivatorUtilities fills the provider's other constructor parameters from the
 * service provider.
 */
using EPiServer.ContentSources;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal class GraphSearchProviderFactory
{
    private readonly IServiceProvider _serviceProvider;

    public GraphSearchProviderFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    internal GraphSearchProvider Create(string searchArea, ContentSourceModel contentSourceModel)
    {
        return ActivatorUtilities.CreateInstance<GraphSearchProvider>(_serviceProvider, searchArea, contentSourceModel);
    }
}
