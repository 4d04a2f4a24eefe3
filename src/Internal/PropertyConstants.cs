/*
 * Names the CMS property names and the Graph JSON field names, such as items, data and _id, used
 * when reading results.
 */
namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static class PropertyConstants
{
    public const string Name = "Name";
    public const string Id = "Id";
    public const string GraphId = "_id";
    public const string PropertyName = "PropertyName";
    public const string Items = "items";
    public const string Data = "data";
    /// <summary>
    /// A dotted path rather than a single field name: the type field inside the _itemMetadata
    /// object.
    /// </summary>
    public const string GraphContractType = "_itemMetadata.type";
}
