/*
 * Carries the state for processing one graph content type: the source model, that type and its
 * properties, all known content and property types, and validation and sync settings.
 */
using EPiServer.ContentSources;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal record GraphProcessContext(
    ContentSourceModel ContentSourceModel,
    GraphContentType ProcessContentType,
    Dictionary<string, GraphProperty> ProcessProperties,
    IEnumerable<GraphContentType> GraphContentTypes,
    IEnumerable<GraphPropertyType> GraphPropertyTypes,
    SkipContentSourceValidation SkipContentSourceValidation = SkipContentSourceValidation.No,
    GraphSyncState Sync = default);
