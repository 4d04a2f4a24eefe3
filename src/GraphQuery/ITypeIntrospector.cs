/*
 * Declares type discovery against a named Graph source. It covers loading the raw type document,
 * listing content type names, returning content types and property types, and resolving the type
 * of one property of a content type. Every call takes the source name, so a single registered
 * introspector can answer for any source.
 */
using EPiServer.ContentSources.Schemas;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal interface ITypeIntrospector
{
    /// <summary>
    /// Get all types (content + property types).
    /// </summary>
    Task<JsonDocument> LoadDocumentAsync(string source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws exception if graph endpoint is non-existing.
    /// </summary>
    Task<IReadOnlySet<string>> TryGetContentTypeNamesAsync(string source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all content types.
    /// </summary>
    Task<IEnumerable<GraphContentType>> GetContentTypesAsync(string source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all property types.
    /// </summary>
    Task<IEnumerable<GraphPropertyType>> GetPropertyTypesAsync(string source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve the type of a property in a content type.
    /// </summary>
    Task<ResolvedType> ResolvePropertyTypeAsync(string source, string contentType, string property, CancellationToken cancellationToken = default);
}
