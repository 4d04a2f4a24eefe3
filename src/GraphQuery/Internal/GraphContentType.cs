using System.Collections.Generic;
using System.Linq;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

/// <summary>
/// Represents a content type in the Graph schema, containing metadata about the
/// content type and its properties.
/// </summary>
internal record GraphContentType : IGraphType
{
    /// <summary>
    /// List of content types that can be derived from this content type.
    /// </summary>
    public IEnumerable<string> ContentType { get; set; } = Enumerable.Empty<string>();

    /// <summary>
    /// Indicates whether the content type is abstract.
    /// </summary>
    public bool Abstract { get; set; }

    /// <summary>
    /// Help text for the content type, which can be used to describe the purpose of the content type.
    /// </summary>
    public string HelpText { get; set; } = string.Empty;

    /// <summary>
    /// Name of the content type.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A collection of properties associated with the content type. The key is the property name, and the value
    /// is an instance of <see cref="GraphProperty"/> representing the property's metadata.
    /// </summary>
    public Dictionary<string, GraphProperty> Properties { get; set; } = new();
}
