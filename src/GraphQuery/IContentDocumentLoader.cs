/*
 * Declares the load of the Graph documents of one content source by their external ids. The raw
 * answer is returned, and callers read its data.<SourceType>.items array.
 */
using System.Text.Json;
using EPiServer.ContentSources;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal interface IContentDocumentLoader
{
    /// <summary>
    /// Lists the items of the model's source type whose Id-mapped field is one of the ids.
    /// </summary>
    Task<JsonElement> ListAsync(IEnumerable<string> externalIds, ContentSourceModel contentSourceModel, bool allowCachedResults, CancellationToken cancellationToken = default);
}
