/*
 * Normalizes the names of the Graph built-in item and metadata types, bare or graph:-prefixed, to
 * their globalcontract: names. It also lists every alias of such a name and decides whether a
 * content type counts as a global contract. Names outside the fixed table pass through unchanged.
 */
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Maps Graph type names to Dalnonix global contract names.
/// E.g. "graph:_AssetItem" maps to "globalcontract:_AssetItem"
/// Names other than the Graph constants do not map anywhere
/// </summary>
internal static class GraphTypeNameMapper
{
    // Graph internal constants may not be mapped
    private static readonly Dictionary<string, string> GlobalContractMappings = new (StringComparer.Ordinal)
    {
        // _ constants
        ["_Item"] = "globalcontract:_Item",
        ["_AssetItem"] = "globalcontract:_AssetItem",
        ["_ImageItem"] = "globalcontract:_ImageItem",
        ["_ChangesetItem"] = "globalcontract:_ChangesetItem",

        // _metadata constants
        ["_Metadata"] = "globalcontract:_Metadata",
        ["_AssetMetadata"] = "globalcontract:_AssetMetadata",
        ["_ImageMetadata"] = "globalcontract:_ImageMetadata",
        ["_ChangesetMetadata"] = "globalcontract:_ChangesetMetadata",

        // GQL constants
        ["graph:_Item"] = "globalcontract:_Item",
        ["graph:_AssetItem"] = "globalcontract:_AssetItem",
        ["graph:_ImageItem"] = "globalcontract:_ImageItem",
        ["graph:_ChangesetItem"] = "globalcontract:_ChangesetItem",

        // GQL metadata constants
        ["graph:_Metadata"] = "globalcontract:_Metadata",
        ["graph:_AssetMetadata"] = "globalcontract:_AssetMetadata",
        ["graph:_ImageMetadata"] = "globalcontract:_ImageMetadata",
        ["graph:_ChangesetMetadata"] = "globalcontract:_ChangesetMetadata",
    };

    /// <summary>
    /// Only the item contracts are listed, not the metadata ones, and matching is case-insensitive,
    /// unlike the ordinal mapping table above.
    /// </summary>
    private static readonly HashSet<string> GlobalContractNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "globalcontract:_ImageItem",
        "globalcontract:_AssetItem",
        "globalcontract:_Item",
        "globalcontract:_ChangesetItem",
    };

    /// <summary>
    /// Maps a Graph type name to Dalnonix globalcontract name 
    /// </summary>
    /// <param name="typeName">Name that can be Graph type name (like <c>graph:DateItem</c>) or Dalnonix (like <c>Dalnonix.Graph.Cms.DateItem</c>). Graph constants also matched _Item, graph:_Item.</param>
    /// <returns>Mapped type name or original (if not mapped)</returns>
    public static string MapToGlobalContractTypeName(string typeName)
    {
        // Lookup is ordinal, so "_item" or "Graph:_Item" are returned unchanged.
        return GlobalContractMappings.TryGetValue(typeName, out var mapped) ? mapped : typeName;
    }

    public static IEnumerable<string> GetTypeAliases(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            yield break;
        }

        // The mapped name comes first, then the input if it differs, then every other table key
        // that maps to the same target. For example, "_Item" yields "globalcontract:_Item",
        // "_Item" and "graph:_Item", while an unmapped "DateItem" yields only itself.
        var mappedName = MapToGlobalContractTypeName(typeName);
        yield return mappedName;

        if (!string.Equals(mappedName, typeName, StringComparison.Ordinal))
        {
            yield return typeName;
        }

        foreach (var (sourceAlias, targetName) in GlobalContractMappings)
        {
            if (string.Equals(targetName, mappedName, StringComparison.Ordinal)
                && !string.Equals(sourceAlias, mappedName, StringComparison.Ordinal)
                && !string.Equals(sourceAlias, typeName, StringComparison.Ordinal))
            {
                yield return sourceAlias;
            }
        }
    }

    public static bool IsGlobalContract(ContentType? contentType)
    {
        // Null is never a global contract. Otherwise a type qualifies by a globalcontract source
        // in any case, by a name that is an exact table key such as "_Item" or "graph:_Metadata",
        // or by implementing one of the item contracts listed above.
        if (contentType is null)
        {
            return false;
        }

        // Global contracts are the ones of source globalcontract or obviously any of the type name (mapped mostly)
        var result = string.Equals(contentType.Source, "globalcontract", StringComparison.OrdinalIgnoreCase)
                     || GlobalContractMappings.ContainsKey(contentType.Name)
                     || contentType.Contracts.Any(c => GlobalContractNames.Contains(c.Name));

        return result;
    }
}
