/*
 * Serves content loads for the CMS by mapping the requested reference to its permanent-link GUID
 * and fetching that one GUID from the content source, yielding null when the link is unmapped or
 * the source is not found.
 */
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Web;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphContentProvider : ContentProvider
{
    readonly IContentSource contentSource;
    readonly IPermanentLinkMapper permanentLinkMapper;

    public GraphContentProvider(IContentSource contentSource, IPermanentLinkMapper permanentLinkMapper)
    {
        this.contentSource = contentSource;
        this.permanentLinkMapper = permanentLinkMapper;
    }

    protected override IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector)
    {
        var permanentLinkMap = permanentLinkMapper.Find(contentLink);

		if (permanentLinkMap is null)
			return null;

        IContent content;
        try
        {
			// The override is synchronous, so the async fetch is blocked on here.
			var contents = contentSource.GetItemsAsync(new[] { permanentLinkMap.Guid }, GetContentOptions.Default).GetAwaiter().GetResult();
			content = contents.FirstOrDefault(x => x.ContentGuid == permanentLinkMap.Guid);
        }
        catch (EPiServer.ContentSources.ContentSourceNotFoundException)
		{
            content = null;
        }

        return content;
    }   
}
