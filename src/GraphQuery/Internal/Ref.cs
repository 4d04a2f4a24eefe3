/*
 * Type string of a property's reference target, parsed like any other schema type.
 */
namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal record Ref(string Type) : GraphTypeBase(Type);
