/*
 * Stands in for the Graph client's query client. GraphClient posts {query, variables,
 * operationName} as JSON to "graphql?cache=true|false" relative to the HTTP client's base address,
 * fails on a non-success status and returns the whole JSON answer (data and errors) as T.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalnonix.Graph.Core.Client;

public interface IGraphClient
{
    Task<T> QueryAsync<T>(string query, object? variables, string? operationName = null, bool allowCachedResults = true, CancellationToken cancellationToken = default);
}

public class GraphClient(HttpClient httpClient) : IGraphClient
{
    // Web defaults read case-insensitively; no naming policy, so variable names go out unchanged.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = null };

    public async Task<T> QueryAsync<T>(string query, object? variables, string? operationName = null, bool allowCachedResults = true, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        var body = JsonContent.Create(new { query, variables, operationName }, options: Json);
        using var response = await httpClient.PostAsync($"graphql?cache={(allowCachedResults ? "true" : "false")}", body, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new InvalidOperationException("The Graph answer was empty.");
    }
}
