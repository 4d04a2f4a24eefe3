/*
 * The result of resolving one property of a Graph content type: its CLR type, null for complex
 * types, and its Graph type metadata, null when the property was not found.
 */
namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal record ResolvedType(Type? ClrType, IGraphType? GraphType);
