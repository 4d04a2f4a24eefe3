using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Defines operations for mapping Dalnonix Graph identifiers to Dalnonix CMS identities.
/// </summary>
/// <remarks>
/// <para>
/// The <see cref="IGraphIdMapper"/> interface provides the core identity bridge between:
/// </para>
/// <list type="bullet">
/// <item><description>
/// CMS identities (<see cref="ContentReference"/> and <see cref="Guid"/>)
/// </description></item>
/// <item><description>
/// External Graph identifiers keyed by <see cref="ContentType.Key"/>
/// </description></item>
/// </list>
/// <para>
/// CMS identities are authoritative.
/// </para>
/// </remarks>
internal interface IGraphIdMapper
{
    /// <summary>
    /// Attempts to resolve an external Graph mapping from a CMS content reference.
    /// </summary>
    GraphIdMapping? Resolve(ContentReference contentLink);

    /// <summary>
    /// Resolves multiple external Graph identifiers for a specific content
    /// source in a batch operation.
    /// </summary>
    IEnumerable<GraphIdMapping> Resolve(
        string sourceKey,
        IEnumerable<string> externalIdentifiers,
        bool createIfMissing);

    /// <summary>
    /// Resolves persisted identity information for a CMS content GUID.
    /// </summary>
    Task<GraphIdMapping?> ResolveAsync(
        Guid contentGuid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves external identifiers from CMS content GUIDs for a specific content source.
    /// </summary>
    IList<GuidExternalIdMapping> ResolveExternalIds(
        string contentSourceKey,
        IEnumerable<Guid> contentGuids);
}
