/*
 * Stand-in for the CMS host, EPiServer.Web: the permanent link store (GUID to content link), the
 * content resolver registry, the URL segment generator, the context mode and the path helpers.
 */
using System.Text;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web.Internal;

namespace EPiServer.Web;

public class PermanentLinkMap(Guid guid, ContentReference contentReference)
{
    public Guid Guid { get; } = guid;
    public ContentReference ContentReference { get; } = contentReference;
}

public interface IPermanentLinkMapper
{
    PermanentLinkMap? Find(Guid guid);
    PermanentLinkMap? Find(ContentReference contentReference);
    IEnumerable<PermanentLinkMap> Find(IEnumerable<Guid> guids);
}

/// <summary>
/// One store behind mapper and register. As in a CMS host, mapped identities count as permanent
/// links (ContentGuid to ContentLink). Registering a GUID or a link again replaces its former map.
/// </summary>
public class PermanentLinkMapper(IdentityMappingService identityMappingService) : IPermanentLinkMapper, IPermanentLinkMapRegister
{
    private readonly Lock _lock = new();
    private readonly Dictionary<Guid, PermanentLinkMap> _byGuid = [];
    private readonly Dictionary<ContentReference, PermanentLinkMap> _byLink = [];

    public PermanentLinkMap? Find(Guid guid)
    {
        lock (_lock) if (_byGuid.TryGetValue(guid, out var map)) return map;
        return ToMap(identityMappingService.Get(guid));
    }

    public PermanentLinkMap? Find(ContentReference contentReference)
    {
        lock (_lock) if (_byLink.TryGetValue(contentReference, out var map)) return map;
        return ToMap(identityMappingService.Get(contentReference));
    }

    public IEnumerable<PermanentLinkMap> Find(IEnumerable<Guid> guids) => guids.Distinct().Select(Find).OfType<PermanentLinkMap>().ToList();

    public PermanentLinkMap? GetExisting(ContentReference contentReference) => Find(contentReference);

    public bool Exist(Guid guid) => Find(guid) is not null;

    public void Register(PermanentLinkMap permanentLinkMap)
    {
        lock (_lock)
        {
            if (_byGuid.Remove(permanentLinkMap.Guid, out var old)) _byLink.Remove(old.ContentReference);
            if (_byLink.Remove(permanentLinkMap.ContentReference, out old)) _byGuid.Remove(old.Guid);
            _byGuid[permanentLinkMap.Guid] = _byLink[permanentLinkMap.ContentReference] = permanentLinkMap;
        }
    }

    private static PermanentLinkMap? ToMap(MappedIdentity? identity) => identity is null ? null : new(identity.ContentGuid, identity.ContentLink);
}

public interface IContentResolverRegistry
{
    void AddResolver(IContentResolver resolver);
    ContentResolveResult? ResolveContent(Guid contentGuid);
}

public class ContentResolverRegistry : IContentResolverRegistry
{
    private readonly Lock _lock = new();
    private readonly List<IContentResolver> _resolvers = [];

    public void AddResolver(IContentResolver resolver)
    {
        lock (_lock) if (!_resolvers.Contains(resolver)) _resolvers.Add(resolver);
    }

    /// <summary>Asks the resolvers in the order added (a batch resolver with a one-GUID batch); the first hit wins.</summary>
    public ContentResolveResult? ResolveContent(Guid contentGuid)
    {
        IContentResolver[] resolvers;
        lock (_lock) resolvers = [.. _resolvers];
        return resolvers
            .Select(r => r is IContentBatchResolver batch ? batch.ResolveContent(new[] { contentGuid }).FirstOrDefault() : r.ResolveContent(contentGuid))
            .FirstOrDefault(result => result is not null);
    }
}

public interface IUrlSegmentGenerator
{
    string Create(string name);
}

/// <summary>Lower case; each run of non-letters/digits becomes one '-', none at the ends.</summary>
public class UrlSegmentGenerator : IUrlSegmentGenerator
{
    public string Create(string name)
    {
        var segment = new StringBuilder(name.Length);
        foreach (var c in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) segment.Append(c);
            else if (segment.Length > 0 && segment[^1] != '-') segment.Append('-');
        }

        return segment.ToString().TrimEnd('-');
    }
}

public enum ContextMode { Default, Edit, Preview }

public static class ContextModeExtensions
{
    public static bool EditOrPreview(this ContextMode contextMode) => contextMode is ContextMode.Edit or ContextMode.Preview;
}

public static class VirtualPathUtilityEx
{
    public static string ToAbsolute(string virtualPath) => virtualPath switch
    {
        "~" => "/",
        _ when virtualPath.StartsWith("~/", StringComparison.Ordinal) => virtualPath[1..],
        _ when virtualPath.StartsWith('/') => virtualPath,
        _ => throw new ArgumentException($"'{virtualPath}' is not an app-relative or absolute path.", nameof(virtualPath)),
    };
}

public static class PermanentLinkUtility
{
    public static string GetPermanentLinkVirtualPath(Guid guid) => $"~/link/{guid:N}.aspx";
}
