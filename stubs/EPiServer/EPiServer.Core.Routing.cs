/*
 * Stand-in for the CMS host, EPiServer.Core.Routing: content URL generation, which builds a link's
 * default URL and raises GeneratingUrl, whose handlers may replace the URL and say how it was made.
 */
using System.Globalization;
using EPiServer.Web;

namespace EPiServer.Core.Routing;

/// <summary>NotHandled is the stand-in's state before a handler has produced the URL.</summary>
public enum RoutingState { NotHandled, Success }

public interface IContentUrlGeneratorEvents
{
    event EventHandler<UrlGeneratorEventArgs>? GeneratingUrl;
}

public class UrlGeneratorContext(ContentReference? contentLink, CultureInfo? language, ContextMode contextMode, UrlBuilder url)
{
    public ContentReference? ContentLink { get; } = contentLink;
    public CultureInfo? Language { get; } = language;
    public ContextMode ContextMode { get; } = contextMode;
    public UrlBuilder Url { get; set; } = url;
}

public class UrlGeneratorEventArgs(UrlGeneratorContext context) : EventArgs
{
    public UrlGeneratorContext Context { get; } = context;
    public RoutingState State { get; set; }
    public bool AppendTrailingSlash { get; set; } = true;
    public bool IsExternalShortcut { get; set; }
    public bool IsCacheable { get; set; } = true;
}

public class ContentUrlGeneratorEvents(IPermanentLinkMapper permanentLinkMapper) : IContentUrlGeneratorEvents
{
    public event EventHandler<UrlGeneratorEventArgs>? GeneratingUrl;

    /// <summary>The default URL is the permanent-link path when the link maps to a GUID, else "/?id=" and the link.</summary>
    public UrlGeneratorEventArgs GenerateUrl(ContentReference contentLink, ContextMode contextMode, CultureInfo? language = null)
    {
        var map = permanentLinkMapper.Find(contentLink);
        var url = map is null ? "/?id=" + contentLink : VirtualPathUtilityEx.ToAbsolute(PermanentLinkUtility.GetPermanentLinkVirtualPath(map.Guid));
        var args = new UrlGeneratorEventArgs(new UrlGeneratorContext(contentLink, language, contextMode, new UrlBuilder(url)));
        GeneratingUrl?.Invoke(this, args);
        return args;
    }
}
