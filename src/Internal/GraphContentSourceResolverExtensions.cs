/*
 * Source-generated log message of the content source resolver for a block type that is skipped
 * because an existing content type differs from its name only in casing.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static partial class GraphContentSourceResolverExtensions
{
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The property '{PropertyName}' of content type '{ContentTypeName}' was skipped, since the existing content type '{ExistingName}' differs from '{CandidateName}' only in casing.")]
    public static partial void DuplicateTypes(this ILogger<GraphContentSourceResolver> logger,
        string contentTypeName, string propertyName, string existingName, string candidateName);
}
