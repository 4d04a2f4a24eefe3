/*
 * Hooks into the CMS URL generation event and rewrites links for content whose content type Source
 * is "graph" and whose asset metadata holds an absolute http or https address. StartAsync
 * subscribes and StopAsync unsubscribes the same handler, so rewriting only happens while the host
 * runs. In edit or preview mode the link becomes the permanent-link path built from the content
 * GUID. Otherwise it becomes the remote address, marked as an external shortcut and made cacheable
 * when the provider's source key matches. Content failing any check leaves the event untouched, so
 * default routing applies.
 */
using System.Diagnostics.CodeAnalysis;
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.DataAbstraction;
using EPiServer.ContentSources;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// A hosted service that generates URL for assets fetched from DAM.
/// The service sets event listeners on startup.
/// </summary>
internal sealed class GraphAssetUrlGenerator(
    IContentUrlGeneratorEvents urlGeneratorEvents,
    IContentLoader contentLoader,
    IContentTypeRepository contentTypeRepository,
    IContentSourceRegistry contentSourceRegistry
    ) : IHostedService
{
    private readonly IContentUrlGeneratorEvents _urlGeneratorEvents = urlGeneratorEvents;
    private readonly IContentLoader _contentLoader = contentLoader;
    private readonly IContentTypeRepository _contentTypeRepository = contentTypeRepository;
    private readonly IContentSourceRegistry _contentSourceRegistry = contentSourceRegistry;

    /// <summary>
    /// Block property holding asset metadata; its "url" sub-property supplies the remote address
    /// read by TryGetAssetUri.
    /// </summary>
    private const string AssetMetadataProperty = "_assetMetadata";
    private const string UrlProperty = "url";
    /// <summary>
    /// Compared with the provider's registered source key to decide browser cacheability.
    /// </summary>
    private const string DamSourceKey = "cmp";

    /// <summary>
    /// Starts the service.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Sets event listener when service starts.
        _urlGeneratorEvents.GeneratingUrl += GeneratingUrl;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the service.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribe event listener when service stops.
        _urlGeneratorEvents.GeneratingUrl -= GeneratingUrl;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Listens to url generation event and generate url for assets served by Graph.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Event argument associated with the event.</param>
    internal void GeneratingUrl(object? sender, UrlGeneratorEventArgs e)
    {
        // A null ContentLink or a link without a provider name falls through to default URL
        // generation.
        if (string.IsNullOrEmpty(e.Context.ContentLink?.ProviderName))
        {
            return;
        }

        // Falls back to the master language so an untranslated asset still resolves; if nothing
        // loads, the event is left as is.
        if (!_contentLoader.TryGet<IContent>(
            e.Context.ContentLink,
            new LoaderOptions { LanguageLoaderOption.FallbackWithMaster(e.Context.Language) },
            out IContent content))
        {
            return;
        }

        // Load may return null, in which case the null-conditional Source check below fails and
        // the handler returns.
        ContentType? contentType = _contentTypeRepository.Load(content.ContentTypeID);

        // Only generate url for assets in Graph source
        if (!"graph".Equals(contentType?.Source, StringComparison.OrdinalIgnoreCase)
            || !TryGetAssetUri(content, out Uri? uri))
        {
            return;
        }

        // Detect if the context is in authoring mode.
        if (e.Context.ContextMode.EditOrPreview())
        {
            // Generate permanent link as asset url
            e.Context.Url = new UrlBuilder(VirtualPathUtilityEx.ToAbsolute(PermanentLinkUtility.GetPermanentLinkVirtualPath(content.ContentGuid)));
            // Success tells routing that this handler produced the URL.
            e.State = RoutingState.Success;

            // No need to add trailing slash for assets.
            e.AppendTrailingSlash = false;
        }
        else
        {
            // Generate Dam asset url as asset url
            e.Context.Url = new UrlBuilder(uri);
            e.State = RoutingState.Success;
            // Flags the URL as pointing outside the site.
            e.IsExternalShortcut = true;

            // DAM asset urls are immutable and can be cached by browser
            e.IsCacheable = IsDamAsset(e.Context.ContentLink);
        }
    }

    private bool IsDamAsset(ContentReference contentLink)
    {
        // An unknown provider name gives a null model, so the comparison is false and the URL is
        // not cacheable.
        IContentSourceModel? contentSource = _contentSourceRegistry.GetModel(contentLink.ProviderName);
        return contentSource?.SourceKey == DamSourceKey;
    }

    private static bool TryGetAssetUri(
        IContent content,
        [NotNullWhen(true)] out Uri? uri)
    {
        // Starting at null means the early false return always leaves it null, consistent with
        // NotNullWhen(true).
        uri = null;

        // Check if the asset is an external asset from supported providers.
        if (content.Property[AssetMetadataProperty]?.Value is not IContentData assetMetadata)
        {
            return false;
        }

        // Generate the original url for the backing asset
        if (assetMetadata.Property[UrlProperty]?.Value is string urlValue
            && Uri.TryCreate(urlValue, UriKind.Absolute, out uri))
        {
            return uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;
        }

        return false;
    }
}
