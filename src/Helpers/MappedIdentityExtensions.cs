/*
 * Reads the Graph id back from a mapped identity of the host's identity mapping store.
 */
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Helpers;

internal static class MappedIdentityExtensions
{
    /// <summary>
    /// The external id that the identity was created for.
    /// </summary>
    public static string GetGraphId(this MappedIdentity mappedIdentity) => mappedIdentity.ProviderUniqueId;
}
