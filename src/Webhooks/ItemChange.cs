/*
 * Record pairing an item id with the action applied to it.
 */
namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal record ItemChange(string Id, string Action);
