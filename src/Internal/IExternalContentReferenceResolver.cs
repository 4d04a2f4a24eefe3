/*
 * Declares how one JSON item from a Graph result becomes a CMS ContentReference. The try pattern
 * lets callers skip items that carry no valid reference instead of catching exceptions.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Besides the JSON item, TryResolve receives the PropertyDefinition of the property being filled,
/// so the resolver knows which property the reference is for.
/// </summary>
internal interface IExternalContentReferenceResolver
{
    /// <summary>
    /// Resolves an external <see cref="ContentReference"/> from the specified external content item.
    /// </summary>
    /// <remarks>If the <paramref name="item"/> does not represent a valid external content reference, the
    /// method returns <see langword="false"/>, and the out parameter <paramref name="contentReference"/> is set to
    /// <see langword="null"/>. Otherwise, the method resolves the content reference and returns <see
    /// langword="true"/>.</remarks>
    /// <param name="item">The JSON element representing the external content item to resolve.  The element must contain
    /// a valid <c>contentSourceKey</c> and <c>contentProviderKey</c> property.</param>
    /// <param name="contentReference">When this method returns, contains the resolved <see cref="ContentReference"/> if the operation succeeds;
    /// otherwise, <see langword="null"/>.</param>
    /// <returns><see langword="true"/> if the <paramref name="item"/> contains a valid external content reference and it
    /// was successfully resolved;  otherwise, <see langword="false"/>.</returns>
    bool TryResolve(PropertyDefinition propertyDef, JsonElement item, out ContentReference? contentReference);
}
