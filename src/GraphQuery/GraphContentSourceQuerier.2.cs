/*
 * Forwards a query string and its variables to the injected graph client and returns the raw JSON
 * element unchanged.
 */
using Dalnonix.Graph.Core.Client;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery
{
    internal class GraphContentSourceQuerier : IContentSourceQuerier
    {
        private readonly IGraphClient _client;

        public GraphContentSourceQuerier(IGraphClient client)
        {
            _client = client;
        }

        public async Task<JsonElement> QueryAsync(
            string query,
            object? variables,
            bool allowCachedResults = true,
            CancellationToken cancellationToken = default)
        {
            // The third argument is always null, while allowCachedResults and the cancellation
            // token are passed through as given.
            return await _client.QueryAsync<JsonElement>(
                query, variables, null, allowCachedResults, cancellationToken);
        }
    }
}
