/*
 * Runs as a hosted service whose only work happens at startup; stopping is a no-op, so nothing is
 * undone when the host shuts down.
 */
using EPiServer.Web;
using Microsoft.Extensions.Hosting;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Registers the graph id mapper registry as a content resolver when the host starts.
/// </summary>
internal class GraphContentSourceInitializer : IHostedService
{
    readonly IContentResolverRegistry contentResolverRegistry;
    readonly GraphIdMapperRegistry graphIdMapperRegistry;

    public GraphContentSourceInitializer(
        IContentResolverRegistry contentResolverRegistry, 
        GraphIdMapperRegistry graphIdMapperRegistry)
    {
        this.contentResolverRegistry = contentResolverRegistry;
        this.graphIdMapperRegistry = graphIdMapperRegistry;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The mapper registry instance itself is passed in as the resolver; it is added once per
        // start, with no check for an earlier registration.
        contentResolverRegistry.AddResolver(graphIdMapperRegistry);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
