/*
 * Processes a batch of item changes. Several IGraphWebhookProcessor services may be registered
 * side by side.
 */
namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal interface IGraphWebhookProcessor
{
    public Task ProcessAsync(IList<ItemChange> items, CancellationToken cancellationToken = default);
}
