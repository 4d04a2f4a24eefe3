/*
 * Implements IContentSourceQuerier by passing the query, variables, cache flag and cancellation
 * token unchanged to IGraphClient. It returns the result as a raw JsonElement, which callers read
 * themselves.
 */
using Dalnonix.Graph.Core.Client;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal class GraphContentSourceQuerier : IContentSourceQuerier
{
    private readonly IGraphClient client;

    public GraphContentSourceQuerier(IGraphClient client)
    {
        this.client = client;
    }

    public async Task<JsonElement> QueryAsync(string query, object? variables, bool allowCachedResults = true, CancellationToken cancellationToken = default)
    {
        var result = await this.client.QueryAsync<JsonElement>(query, variables, allowCachedResults: allowCachedResults, cancellationToken: cancellationToken);
        return result;
    }
}
