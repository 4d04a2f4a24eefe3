/*
 * Source-generated warning log methods used by GuidBasedGraphIdMapper, each carrying the graph
 * source key.
 */
using System;

using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static partial class GuidBasedGraphIdMapperExtensions
{
    [LoggerMessage(LogLevel.Warning, "Failed to resolve guid for graph source '{graphSource}'.")]
    public static partial void ResolveFailure(
        this ILogger<GuidBasedGraphIdMapper> logger,
        string graphSource,
        Exception exception);

    /// <summary>
    /// Placeholders bind to parameters by name, so their order in the message need not match the
    /// parameter order.
    /// </summary>
    [LoggerMessage(LogLevel.Warning, "The received id '{id}' does not match specified format '{format}' that is defined for graph source '{graphSource}'.")]
    public static partial void NotGuidParsable(
        this ILogger<GuidBasedGraphIdMapper> logger,
        string graphSource,
        string format,
        string id);
}
