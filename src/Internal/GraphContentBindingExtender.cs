/*
 * When a content binding is imported into another site, this looks up the binding's content GUID
 * in the permanent link map. If the GUID maps to content from a GraphContentProvider, it loads
 * that content in the master language and returns its "_id" property, which replaces the source
 * site's identifier. Any miss along the way returns null.
 */
using EPiServer.ContentBindings;
using EPiServer.Core;
using EPiServer.Web;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphContentBindingExtender(
    IPermanentLinkMapper permanentLinkMapper,
    IContentProviderManager contentProviderManager) :
    IContentBindingExtender
{
    private readonly IPermanentLinkMapper _permanentLinkMapper = permanentLinkMapper;
    private readonly IContentProviderManager _contentProviderManager = contentProviderManager;

    /// <summary>
    /// Attempts to resolve the ID on the target site (where the content binding has been imported to), which will replace the original ID in the content source.
    /// </summary>
    /// <param name="contentBinding">Content binding from the source site.</param>
    /// <returns>The target site ID if one is available, otherwise null.</returns>
    public string? ResolveExternalId(ContentBinding contentBinding)
    {
        PermanentLinkMap? permanentLinkMap = _permanentLinkMapper.Find(contentBinding.ContentGuid);

        // If a content source with the same id exist on the target site (permanent link id), return the target site id to replace the source value
        if (permanentLinkMap != null &&
            !string.IsNullOrEmpty(permanentLinkMap.ContentReference?.ProviderName))
        {
            // The provider is looked up by the name stored on the mapped reference.
            var contentProvider = _contentProviderManager
                .GetProvider(permanentLinkMap.ContentReference.ProviderName);

            // Content mapped to any other provider type is ignored and yields null.
            if (contentProvider is GraphContentProvider)
            {
                IContent? content = contentProvider
                    .Load(
                        permanentLinkMap.ContentReference,
                        LanguageSelector.MasterLanguage());

                if (content != null)
                {
                    // A missing "_id" property or a non-string value also yields null.
                    return content.Property["_id"]?.Value as string;
                }
            }
        }
        return null;
    }
}
