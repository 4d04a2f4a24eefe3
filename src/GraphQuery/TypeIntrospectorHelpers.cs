/*
 * Names the type endpoint, the default source and the JSON keys used for type data.
 */
namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal static class TypeIntrospectorHelpers
{
    internal const string ContentTypeEndpoint = "api/content/v3/types";
    internal const string DefaultSource = "default";
    internal const string PropertyTypesKey = "propertyTypes";
    internal const string ContentTypesKey = "contentTypes";
    internal const string GlobalContractItemKey = "_Item";
    /// <summary>
    /// Each global contract key gets a leading underscore through interpolation, so AssetItemKey
    /// becomes "_AssetItem". The line above writes the same rule out literally for Item.
    /// </summary>
    internal const string GlobalContractAssetItemKey = $"_{GraphGlobalContractConstants.AssetItemKey}";
    internal const string GlobalContractImageItemKey = $"_{GraphGlobalContractConstants.ImageItemKey}";
    internal const string GlobalContractChangesetItemKey = $"_{GraphGlobalContractConstants.ChangesetItemKey}";
}
