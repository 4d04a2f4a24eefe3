/*
 * Refreshes external content when Graph reports changed items: the changed ids are mapped to
 * content through every registered id mapper, without creating mappings, and each mapped item is
 * evicted from the content sources' cache, so the next load reads Graph again. Unknown ids are
 * skipped.
 */
using EPiServer.Framework.Cache;
using Dalnonix.Graph.Cms.ContentSources.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal class ExternalContentGraphWebhookProcessor(
    GraphIdMapperRegistry graphIdMapperRegistry,
    ISynchronizedObjectInstanceCache objectInstanceCache) : IGraphWebhookProcessor
{
    public Task ProcessAsync(IList<ItemChange> items, CancellationToken cancellationToken = default)
    {
        foreach (var mapping in graphIdMapperRegistry.Resolve(items.Select(item => item.Id)))
        {
            objectInstanceCache.Remove(CachableContentSource.GetItemCacheKey(mapping.ContentGuid));
        }

        return Task.CompletedTask;
    }
}
