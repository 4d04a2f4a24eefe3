using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Resolves backing types and edit/display settings for properties
/// sourced from Dalnonix Graph.
/// </summary>
internal interface IGraphBackingTypeResolver
{
    /// <summary>
    /// Resolves the backing type for a property based on its .NET type.
    /// </summary>
    /// <param name="type">
    /// The .NET type of the property.
    /// </param>
    /// <returns>
    /// The resolved property definition type resolution information.
    /// </returns>
    PropertyDefinitionTypeResolution Resolve(Type type);
}
