/*
 * Stands in for the Graph client's marker interface of schema types. It has no members; the
 * add-on's content type, property and property type records implement it.
 */
namespace Dalnonix.Graph.Cms;

public interface IGraphType;
