/*
 * Names the global contract type and its item keys. TypeIntrospectorHelpers derives underscored
 * keys from these, so renaming one changes both.
 */
namespace Dalnonix.Graph.Cms.ContentSources;

internal static class GraphGlobalContractConstants
{
    public const string GlobalContractType = "globalcontract";

    public const string ItemKey = "Item";
    public const string AssetItemKey = "AssetItem";
    public const string ImageItemKey = "ImageItem";
    public const string ChangesetItemKey = "ChangesetItem";
}
