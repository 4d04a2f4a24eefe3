/*
 * Declares one call that sends a Graph query string with optional variables and returns the raw
 * JSON answer, data and errors included, for the caller to read.
 */
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal interface IContentSourceQuerier
{
    /// <summary>
    /// Sends the query; allowCachedResults lets Graph answer from its cache.
    /// </summary>
    Task<JsonElement> QueryAsync(string query, object? variables = null, bool allowCachedResults = true, CancellationToken cancellationToken = default);
}
