/*
 * Records, for each content type, the property names that a single sync pass has produced, so a
 * later step can tell produced properties from stale ones. Content types must be tracked first:
 * the root through the constructor and inner ones through Track. Marks against an untracked type
 * are silently dropped, and lookups on it report false.
 */
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Mutable working state for a single ContentType during one content source processing pass.
/// Tracks which properties have been produced by the sync — graph fields and hardcoded
/// infrastructure properties — and is used by the finalize step to prune stale properties.
/// </summary>
internal sealed class GraphSyncState
{
    /// <summary>
    /// Keyed by instance identity, so two ContentType objects with the same name are tracked
    /// separately. Property names are compared case-insensitively.
    /// </summary>
    private readonly Dictionary<ContentType, HashSet<string>> _producedProperties =
        new(ReferenceEqualityComparer.Instance);

    public GraphSyncState(ContentType root)
    {
        Track(root);
    }

    /// <summary>
    /// All registered ContentTypes (root + registered inner ContentTypes).
    /// </summary>
    public IEnumerable<ContentType> TrackedContentTypes => _producedProperties.Keys;

    /// <summary>
    /// Registers a ContentType for property-produced tracking.
    /// </summary>
    public void Track(ContentType contentType)
    {
        // Tracking a type that is already tracked keeps its existing set and marks.
        _producedProperties.TryAdd(contentType, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Marks a property as produced by the current sync pass for a tracked ContentType.
    /// To be used after each property handler has successfully inserted or updated a PropertyDefinition.
    /// </summary>
    public void MarkProduced(ContentType contentType, string propertyName)
    {
        if (_producedProperties.TryGetValue(contentType, out var produced))
        {
            produced.Add(propertyName);
        }
    }

    /// <summary>
    /// Returns true if the named property has been produced in the current sync pass for the given ContentType.
    /// </summary>
    public bool IsProduced(ContentType contentType, string propertyName)
        => _producedProperties.TryGetValue(contentType, out var produced) && produced.Contains(propertyName);
}
