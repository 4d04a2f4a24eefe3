/*
 * Base of the Graph content sources: answers each requested GUID from the object cache and asks
 * the source itself only for the missing ones, caching what comes back. Each entry depends on the
 * content cache root key and on the item's own key, so evicting either drops it and the next load
 * reads Graph again.
 */
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Framework.Cache;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal abstract class CachableContentSource(
    IContentCacheKeyCreator contentCacheKeyCreator,
    ISynchronizedObjectInstanceCache objectInstanceCache,
    IOptions<ContentOptions> contentOptions) : IContentSource
{
    public abstract string SearchArea { get; }

    protected abstract Task<IList<IContent>> GetItemsAsync(IEnumerable<Guid> contentGuids, GetContentOptions getContentOptions, CancellationToken cancellationToken = default);

    /// <summary>
    /// The key of one item, shared by every source that holds it; removing it evicts the item
    /// from all of them.
    /// </summary>
    internal static string GetItemCacheKey(Guid contentGuid) => $"EP:GraphContent:{contentGuid}";

    async Task<IEnumerable<IContent>> IContentSource.GetItemsAsync(IEnumerable<Guid> contentGuids, GetContentOptions getContentOptions, CancellationToken cancellationToken)
    {
        var guids = contentGuids.ToList();
        var contents = new Dictionary<Guid, IContent>();
        foreach (var guid in guids)
        {
            if (objectInstanceCache.Get(GetCacheKey(guid)) is IContent cached)
            {
                contents[guid] = cached;
            }
        }

        var missing = guids.Where(guid => !contents.ContainsKey(guid)).Distinct().ToList();
        if (missing.Count > 0)
        {
            foreach (var content in await GetItemsAsync(missing, getContentOptions, cancellationToken))
            {
                var evictionPolicy = new CacheEvictionPolicy(
                    contentOptions.Value.ContentCacheSlidingExpiration,
                    Array.Empty<string>(),
                    [contentCacheKeyCreator.RootKeyName, GetItemCacheKey(content.ContentGuid)]);
                objectInstanceCache.Insert(GetCacheKey(content.ContentGuid), content, evictionPolicy);
                contents[content.ContentGuid] = content;
            }
        }

        return guids.Where(contents.ContainsKey).Select(guid => contents[guid]).ToList();
    }

    /// <summary>
    /// Sources that hold the same item build it differently, so each caches its own entry.
    /// </summary>
    private string GetCacheKey(Guid contentGuid) => $"{GetItemCacheKey(contentGuid)}:{SearchArea}";
}
