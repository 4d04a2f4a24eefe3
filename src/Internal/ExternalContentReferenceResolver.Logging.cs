/*
 * Declares one warning log message for each way a content reference read from JSON can fail to
 * resolve. Each is an extension method on the resolver's typed logger, so only loggers of that
 * category expose them. The LoggerMessage source generator implements each partial method and
 * fills each message placeholder from the parameter of the same name. Callers pick the method that
 * matches the step that failed.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static partial class ExternalContentReferenceResolverLoggerExtensions
{
    /// <summary>
    /// Takes the item type GUID rather than any JSON, so this message cannot show the source
    /// element.
    /// </summary>
    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the item type with the GUID '{ItemTypeGuid}' could not be found to resolve the reference.")]
    public static partial void ItemTypeNotFound(this ILogger<ExternalContentReferenceResolver> logger, string propertyName, Guid itemTypeGuid);

    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the JSON does not contain the required '_itemMetadata' property to resolve the reference.")]
    public static partial void ItemMetadataMissing(this ILogger<ExternalContentReferenceResolver> logger, string propertyName);

    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the JSON does not contain the required 'key' property to resolve the reference.")]
    public static partial void KeyMissing(this ILogger<ExternalContentReferenceResolver> logger, string propertyName);

    /// <summary>
    /// One message covers both an empty and an invalid key. The offending element is passed along
    /// so the raw input appears in the log.
    /// </summary>
    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the JSON contains an empty or invalid 'key' property to resolve the reference. JSON: {Json}.")]
    public static partial void KeyEmptyOrInvalid(this ILogger<ExternalContentReferenceResolver> logger, string propertyName, JsonElement json);

    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the JSON does not contain the required 'type' property to resolve the reference.")]
    public static partial void TypeMissing(this ILogger<ExternalContentReferenceResolver> logger, string propertyName);

    /// <summary>
    /// Unlike the key, the type has separate messages for an invalid value (here) and an empty one
    /// (below).
    /// </summary>
    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the JSON contains an invalid 'type' property to resolve the reference. JSON: {Json}.")]
    public static partial void TypeInvalid(this ILogger<ExternalContentReferenceResolver> logger, string propertyName, JsonElement json);

    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the JSON contains an empty 'type' property to resolve the reference. JSON: {Json}.")]
    public static partial void TypeEmpty(this ILogger<ExternalContentReferenceResolver> logger, string propertyName, JsonElement json);

    /// <summary>
    /// The message adds the 'graph:' prefix in front of the ContentTypeName value.
    /// </summary>
    [LoggerMessage(LogLevel.Warning,
        Message = "Property '{PropertyName}' is defined as a ContentReference but the content type with the name 'graph:{ContentTypeName}' could not be found to resolve the reference. JSON: {Json}.")]
    public static partial void ContentTypeNotFound(this ILogger<ExternalContentReferenceResolver> logger, string propertyName, string contentTypeName, JsonElement json);

    /// <summary>
    /// The parameter order differs from the placeholder order, which is fine because placeholders
    /// bind by name, not by position.
    /// </summary>
    [LoggerMessage(LogLevel.Warning,
        Message = "The content type '{ContentTypeName}' with the GUID '{ContentTypeGuid}' does not have a valid content source key to resolve the reference for property '{PropertyName}'.")]
    public static partial void ContentSourceKeyMissing(this ILogger<ExternalContentReferenceResolver> logger, string contentTypeName, Guid contentTypeGuid, string propertyName);

    /// <summary>
    /// Reports the final resolution step by content ID and source key, and does not include the
    /// JSON element.
    /// </summary>
    [LoggerMessage(LogLevel.Warning,
        Message = "Failed to resolve the content reference for property '{PropertyName}' with the content ID '{ContentId}' using the content source key '{ContentSourceKey}'.")]
    public static partial void ContentReferenceNotResolved(this ILogger<ExternalContentReferenceResolver> logger, string propertyName, string contentId, string contentSourceKey);
}
