/*
 * Stand-in for the CMS host, EPiServer.Web.Routing: routable content and edit-mode URLs.
 */
using EPiServer.Core;

namespace EPiServer.Web.Routing;

public interface IRoutable
{
    string RouteSegment { get; set; }
}

public class EditUrlResolver
{
    /// <summary>The stand-in's edit view URL: "/edit/?id=" and the link.</summary>
    public virtual Url GetEditViewUrl(ContentReference contentLink) => new("/edit/?id=" + contentLink);
}
