/*
 * Answers edit-interface searches for one content type of one Graph source by sending a full-text
 * Graph query for id and name and turning the rows into search results with edit links. Searches
 * limited to the recycle bin are skipped. Rows pass from the JSON response through an id-format
 * check and then the id mapper, which turns external ids into local content references. Rows whose
 * id fails the check or has no mapping are dropped. Graph errors are logged and give an empty
 * result rather than an exception.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Web;
using EPiServer;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal class GraphSearchProvider : ISearchProvider
{
    private readonly string _searchArea;
    private readonly ContentSourceModel _contentSourceModel;

    private readonly IContentSourceQuerier _contentSourceQuerier;

    private readonly EditUrlResolver _editUrlResolver;

    private readonly UIDescriptorRegistry _uiDescriptorRegistry;
    private readonly IGraphIdMapper _graphIdMapper;
    private readonly ILogger<GraphSearchProvider> _logger;

    public GraphSearchProvider(string area, ContentSourceModel contentSourceModel, IContentSourceQuerier contentSourceQuerier,
        EditUrlResolver editUrlResolver, UIDescriptorRegistry uiDescriptorRegistry,
        IGraphIdMapper graphIdMapper, ILogger<GraphSearchProvider> logger)
    {
        _searchArea = area;
        _contentSourceModel = contentSourceModel;
        _contentSourceQuerier = contentSourceQuerier;
        _editUrlResolver = editUrlResolver;
        _uiDescriptorRegistry = uiDescriptorRegistry;

        _graphIdMapper = graphIdMapper;
        _logger = logger;
    }
    public string Key => _contentSourceModel.Key;

    public string Area => _searchArea;

    public string Category => $"ContentType '{_contentSourceModel.SourceType}' in Graph source '{_contentSourceModel.SourceKey}'";

    public IEnumerable<SearchResult> Search(Query query)
    {
        // Searches limited to the recycle bin return nothing before any Graph query is sent.
        if (IsRecycleBinSearch(query))
        {
            return Array.Empty<SearchResult>();
        }
        // The text is lowercased before searching, and a null, empty or whitespace query skips the
        // query and falls through to the empty result.
        var searchQuery = query.SearchQuery?.ToLowerInvariant();

        if (!String.IsNullOrWhiteSpace(searchQuery))
        {
            var idField = _contentSourceModel.PropertyMappings["Id"];
            var nameField = _contentSourceModel.PropertyMappings["Name"];

            // The result count is capped at 100, so a request for 250 results asks Graph for 100,
            // while a request for 20 asks for 20.
            var maxNoOfResults = Math.Min(GraphConstants.MaxResultSet, query.MaxResults);
            // Only the id and name fields are fetched, and rows are ordered by relevance first
            // with the name field breaking ties.
            BaseTypeQueryBuilder graphSearchQuery = new GraphQueryBuilder().ForType(_contentSourceModel.SourceType)
                .Fields(idField, nameField)
                .Search(searchQuery)
                .OrderBy(Ranking.Relevance)
                .OrderBy(nameField)
                .Limit(maxNoOfResults);
            var graphJsonResult = _contentSourceQuerier.QueryAsync(graphSearchQuery.GetQuery().Query).Result;

            if (ValidJsonResult(graphJsonResult, _contentSourceModel))
            {
                var contentItems = GetContentReferenceAndName(_contentSourceModel, graphJsonResult, idField, nameField);
                return BuildSearchResults(contentItems);
            }
        }
        return [];
    }

    private static bool IsRecycleBinSearch(Query query)
    {
        // Returns true only when at least one non-blank root exists and every such root parses as
        // a content reference equal to the waste basket, ignoring the work id. A null query, null
        // roots or only blank roots count as a normal search, and a single unparsable or different
        // root makes the whole search normal.
        if (query?.SearchRoots == null)
        {
            return false;
        }

        var roots = query.SearchRoots.Where(root => !string.IsNullOrWhiteSpace(root)).ToArray();
        if (roots.Length == 0)
        {
            return false;
        }

        return roots.All(root => ContentReference.TryParse(root, out var contentReference)
            && ContentReference.WasteBasket.CompareToIgnoreWorkID(contentReference));
    }

    private bool ValidJsonResult(JsonElement jsonElement, ContentSourceModel contentSourceModel)
    {
        // Only a non-empty errors array counts as a failure, and only the first error's message is
        // logged; a null message is logged as Unknown error.
        if (jsonElement.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
        {
            var error = errors[0];
            var errorMessage = error.GetProperty("message").GetString() ?? "Unknown error";
            _logger.GraphQueryError(contentSourceModel.Key, errorMessage);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Results are built lazily with yield, so edit URLs and the type identifier are computed only
    /// as the caller enumerates them. Names are HTML-encoded for display, while the Id metadata
    /// holds the content reference as text.
    /// </summary>
    IEnumerable<SearchResult> BuildSearchResults(IList<ContentReferenceAndName> contentItems)
    {
        foreach (var contentReferenceAndName in contentItems)
        {
            yield return new SearchResult(MakeEditUrl(contentReferenceAndName.ContentLink).ToString(), HttpUtility.HtmlEncode(contentReferenceAndName.Name))
            {
                IconCssClass = "epi-resourceIcon epi-resourceIcon-block",
                Metadata = {
                    ["Id"] =contentReferenceAndName.ContentLink.ToString(),
                    ["ParentId"] = null,
                    ["IsOnCurrentHost"] = "true",
                    ["TypeIdentifier"] = _uiDescriptorRegistry.GetTypeIdentifiers(typeof(IContent)).FirstOrDefault(),
                    ["LanguageBranch"] = "en"
                }
            };
        }
    }

    private Url MakeEditUrl(ContentReference contentLink)
    {
        return _editUrlResolver.GetEditViewUrl(contentLink);
    }

    /// <summary>
    /// Collects external id and name pairs, resolves all ids through the id mapper in one call and
    /// keeps only the ids that map to a content reference.
    /// </summary>
    private IList<ContentReferenceAndName> GetContentReferenceAndName(ContentSourceModel contentSourceModel, JsonElement graphJsonResult, string idField, string nameField)
    {
        var items = graphJsonResult.ExtractItemsFromJson(contentSourceModel);
        // Ids are keyed case-insensitively, so rows with the ids ABC and abc collapse to one entry
        // and the later row's name wins.
        Dictionary<string, string> externalIdToIdentityNameMapping = new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items.EnumerateArray())
        {
            // A null name becomes an empty string, while a row whose id converts to null is
            // skipped.
            var name = JsonValueConverter.GetJsonValue(item.GetPropertyOrThrow(nameField, true), null)?.ToString() ?? "";
            var externalId = JsonValueConverter.GetJsonValue(item.GetPropertyOrThrow(idField, true), null)?.ToString();
            if (externalId is not null)
            {
                // Ids that fail the configured key format are logged as warnings and dropped
                // before mapping.
                if (!IsValidIdFormat(externalId, contentSourceModel))
                {
                    _logger.UnexpectedKeyFormat(contentSourceModel.Key, contentSourceModel.KeyFormat!, externalId);
                    continue;
                }
                externalIdToIdentityNameMapping[externalId] = name;
            }
        }

        var mappedIdentities = _graphIdMapper
            .Resolve(contentSourceModel.Key, externalIdToIdentityNameMapping.Keys, true)
            .ToArray();

        // When nothing maps, the result is empty and the lookup dictionary below is never built.
        if (mappedIdentities.Length == 0)
        {
            return Array.Empty<ContentReferenceAndName>();
        }

        // DistinctBy keeps only the first mapping for each external id, again ignoring case, so
        // ToDictionary cannot throw on duplicate keys.
        var externalIdToContentLink = mappedIdentities
            .DistinctBy(mappedIdentity => mappedIdentity.ExternalId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                mappedIdentity => mappedIdentity.ExternalId,
                mappedIdentity => mappedIdentity.ContentLink,
                StringComparer.OrdinalIgnoreCase);

        var results = new List<ContentReferenceAndName>(mappedIdentities.Length);

        // Walking the collected pairs rather than the mappings keeps the row names, and ids that
        // the mapper did not return are left out.
        foreach (var (externalId, name) in externalIdToIdentityNameMapping)
        {
            if (externalIdToContentLink.TryGetValue(externalId, out var contentLink))
            {
                results.Add(new ContentReferenceAndName(contentLink, name));
            }
        }

        return results;
    }

    private bool IsValidIdFormat(string externalId, ContentSourceModel contentSourceModel)
    {
        // A missing or Undefined key format accepts any id; otherwise the format's own check
        // decides.
        return contentSourceModel.KeyFormat is null || contentSourceModel.KeyFormat == GuidFormat.Undefined || contentSourceModel.KeyFormat.IsValid(externalId);
    }

    record ContentReferenceAndName(ContentReference ContentLink, string? Name);
}

internal static partial class GraphSearchProviderLoggerExtensions
{
    #region GraphQueryError

    [LoggerMessage(LogLevel.Error, "Error in the Graph query for the content source '{ContentSource}': {Reason}.", EventId = 291840231, EventName = "GraphQueryError")]
    public static partial void GraphQueryError(this ILogger<GraphSearchProvider> logger, string contentSource, string reason);
    #endregion

    #region UnexpectedKeyFormat

    [LoggerMessage(LogLevel.Warning, "The content source with the id '{ContentSource}' has specified the KeyFormat '{KeyFormat}' but the received value is '{ExternalId}'.", EventId = 1514066146, EventName = "UnexpectedKeyFormat")]
    public static partial void UnexpectedKeyFormat(this ILogger<GraphSearchProvider> logger, string contentSource, GuidFormat keyFormat, string externalId);
    #endregion
}
