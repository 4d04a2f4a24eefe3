/*
 * Loads the Graph documents of one content source by external id in one query: the items of the
 * model's source type whose Id-mapped field is one of the ids, as many as there are ids, with the
 * fields of the model's CMS content type. The ids go along as a variable typed like the id
 * property, so int ids are sent as numbers.
 */
using System.Text.Json;
using EPiServer.ContentSources;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal class GraphDocumentLoader(
    IContentSourceQuerier contentSourceQuerier,
    TypeIntrospectorCache typeIntrospectorCache,
    IContentTypeRepository contentTypeRepository) : IContentDocumentLoader
{
    public async Task<JsonElement> ListAsync(IEnumerable<string> externalIds, ContentSourceModel contentSourceModel, bool allowCachedResults, CancellationToken cancellationToken = default)
    {
        var ids = externalIds.ToList();
        var idField = contentSourceModel.PropertyMappings["Id"];
        var isIntId = await typeIntrospectorCache.ResolvePropertyTypeAsync(contentSourceModel, idField) == typeof(int);

        var query = new GraphQueryBuilder().ForType(contentSourceModel.SourceType)
            .WhereIn(idField, "ids", isIntId ? "Int" : "String")
            .Limit(ids.Count)
            .Fields(idField)
            .AddFieldsRecursively(contentTypeRepository, contentSourceModel.GenerateContentTypeName())
            .GetQuery();

        object variables = isIntId ? new { ids = ids.Select(int.Parse) } : new { ids };
        return await contentSourceQuerier.QueryAsync(query.Query, variables, allowCachedResults, cancellationToken);
    }
}
