/*
 * Declares a single call that lists the available Graph content sources as schema references.
 */
using EPiServer.ContentSources.Schemas;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal interface IGraphSourceLoader
{
    /// <summary>
    /// List all content sources.
    /// </summary>
    Task<IEnumerable<SourceSchemaReference>> ListSourcesAsync(CancellationToken cancellationToken = default);
}
