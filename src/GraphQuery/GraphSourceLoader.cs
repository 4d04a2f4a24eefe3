/*
 * Lists the sources that the Graph service holds, through the named Graph client, and reads each
 * one with SourceSchemaReferenceConverter.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.ContentSources.Schemas;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal class GraphSourceLoader(IHttpClientFactory httpClientFactory) : IGraphSourceLoader
{
    /// <summary>
    /// Sits beside TypeIntrospectorHelpers.ContentTypeEndpoint on the same service.
    /// </summary>
    private const string SourcesEndpoint = "api/content/v3/sources";

    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { Converters = { new SourceSchemaReferenceConverter() } };

    public async Task<IEnumerable<SourceSchemaReference>> ListSourcesAsync(CancellationToken cancellationToken = default)
    {
        var httpClient = httpClientFactory.CreateClient(GraphConstants.HttpClientName);
        return await httpClient.GetFromJsonAsync<SourceSchemaReference[]>(SourcesEndpoint, JsonSerializerOptions, cancellationToken) ?? [];
    }
}
