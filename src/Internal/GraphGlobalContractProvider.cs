/*
 * The content source provider for global contract sources ("globalcontract"). It works like the
 * graph provider, but the content source it creates is a contract source, and it resolves the
 * contract's content type with the model type of that contract from Models/.
 */
using EPiServer.ContentSources;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;
using Dalnonix.Graph.Cms.ContentSources.Models;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Re-listing both interfaces makes C# map them afresh, so calls through either interface reach the
/// members hidden with new below, while a GraphContentSourceProvider reference still gets the base
/// ones.
/// </summary>
internal class GraphGlobalContractProvider :
    GraphContentSourceProvider,
    IContentSourceProvider,
    IContentSourceUIProvider
{
    readonly IContentSourceResolver contentSourceResolver;

    public GraphGlobalContractProvider(IGraphSourceLoader graphSourceLoader, IContentSourceResolver contentSourceResolver)
        : base(graphSourceLoader, contentSourceResolver)
    {
        this.contentSourceResolver = contentSourceResolver;
    }

    /// <summary>
    /// Base class code that reads SupportedType still sees the base value, since new hides and does
    /// not override.
    /// </summary>
    public new string SupportedType => GraphGlobalContractConstants.GlobalContractType;

    public new Task<IContentSource> InitializeAsync(ContentSourceModel contentSourceModel, CancellationToken cancellationToken = default)
    {
        // The one source instance built here goes to both the content and the search provider
        // registered next, while the id mapper gets only the model.
        var contentSource = contentSourceResolver.CreateContentSource(contentSourceModel, true);
        contentSourceResolver.CreateAndRegisterContentProvider(contentSourceModel, contentSource);
        contentSourceResolver.CreateAndRegisterSearchProvider(contentSourceModel, contentSource);
        contentSourceResolver.CreateAndRegisterIdMapper(contentSourceModel);

        return Task.FromResult(contentSource);
    }

    public new async Task<ContentType> ResolveContentTypeAsync(
        ContentSourceModel contentSourceModel,
        SkipContentSourceValidation skipValidation,
        CancellationToken cancellationToken = default)
    {
        // The string switch is case-sensitive, and a key outside these four constants leaves
        // modelType null, which is passed on as it is.
        var modelType = contentSourceModel.Key switch
        {
            GraphGlobalContractConstants.ItemKey => typeof(ItemData),
            GraphGlobalContractConstants.AssetItemKey => typeof(AssetItemData),
            GraphGlobalContractConstants.ImageItemKey => typeof(ImageItemData),
            GraphGlobalContractConstants.ChangesetItemKey => typeof(ChangesetItemData),
            _ => null
        };

        // The synchronizer's call for graph sources passes false and no model type, but this one
        // passes true and the contract's model type.
        return await contentSourceResolver.ResolveContentTypeAsync(
            contentSourceModel, true, modelType!, skipValidation, cancellationToken);
    }
}
