/*
 * Holds a property type's schema metadata: its name, help text, abstract and runtime flags, and
 * its fields keyed by property name.
 */
using System.Collections.Generic;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal record GraphPropertyType : IGraphType
{
    public bool Abstract { get; set; }

    public bool IsRuntime { get; set; }

    public string Name { get; set; } = string.Empty;

    public string HelpText { get; set; } = string.Empty;

    public Dictionary<string, GraphProperty> Properties { get; set; } = new();
}
