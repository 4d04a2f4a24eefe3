/*
 * Declares the lifecycle of a content source model: build its IContentSource, then create and
 * register a content provider, search provider and id mapper, and later unregister each by key or
 * by source. The provider registrations take the IContentSource that CreateContentSource returns,
 * so that call comes first. It also loads a source schema by id and resolves the CMS content type
 * for a model.
 */
using EPiServer.ContentSources;
using EPiServer.ContentSources.Schemas;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal interface IContentSourceResolver
{
    IContentSource CreateContentSource(ContentSourceModel contentSourceModel, bool isContract);

    void CreateAndRegisterContentProvider(ContentSourceModel contentSourceModel, IContentSource contentSource);

    void CreateAndRegisterSearchProvider(ContentSourceModel contentSourceModel, IContentSource contentSource);

    void CreateAndRegisterIdMapper(ContentSourceModel contentSourceModel);
    
    void UnregisterContentProvider(string key);

    void UnregisterSearchProvider(IContentSource contentSource);

    void UnregisterIdMapper(string key, bool removeMappedIdentities);

    Task<SourceSchema> GetSourceSchemaAsync(string sourceId, CancellationToken cancellationToken = default);

    Task<EPiServer.DataAbstraction.ContentType> ResolveContentTypeAsync(ContentSourceModel contentSourceModel, bool isContract, Type modelType, SkipContentSourceValidation skipValidation, CancellationToken cancellationToken = default);
}
