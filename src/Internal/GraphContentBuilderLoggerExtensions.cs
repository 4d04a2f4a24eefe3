/*
 * Defines source-generated warning log methods for the graph content builder: one for an external
 * id that breaks the source's key format, one for duplicate external ids.
 */
using EPiServer.ContentSources;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static partial class GraphContentBuilderLoggerExtensions
{
    /// <summary>
    /// Logs the expected format and the received raw id together.
    /// </summary>
    [LoggerMessage(
       Level = LogLevel.Warning,
       Message = "The content source with the id '{ContentSource}' has specified the KeyFormat '{KeyFormat}' but the received value is '{ExternalId}'.")]
    public static partial void UnexpectedKeyFormat(this ILogger<GraphContentBuilder> logger,
        string contentSource, GuidFormat keyFormat, string externalId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Duplicate external ids were found in the content source '{ContentSource}'.")]
    public static partial void DuplicateExternalIds(this ILogger<GraphContentBuilder> logger,
        string contentSource);
}
