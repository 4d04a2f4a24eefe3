/*
 * Holds the cap on query results and the key for the named HTTP client.
 */
namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal static class GraphConstants
{
    public const int MaxResultSet = 100;
    /// <summary>
    /// Must equal the name given to AddHttpClient, or the factory hands out a client without the
    /// base address, credentials and resilience handler.
    /// </summary>
    public const string HttpClientName = "GraphContentSourceClient";
}
