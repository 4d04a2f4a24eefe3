/*
 * Maps properties backed by JsonElement to the JSON string property definition type, stored as a
 * plain value. All other types go to the wrapped default resolver.
 */
using System.Text.Json;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphBackingTypeResolver(
    IBackingTypeResolver defaultBackingTypeResolver,
    IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository)
    : IGraphBackingTypeResolver
{

    private readonly IBackingTypeResolver _defaultBackingTypeResolver = defaultBackingTypeResolver;
    IPropertyDefinitionTypeRepository _propertyDefinitionTypeRepository = propertyDefinitionTypeRepository;

    /// <summary>
    /// Resolves the property definition type of a property backed by the supplied type.
    /// </summary>
    public PropertyDefinitionTypeResolution Resolve(Type type)
    {
        // An exact type match is required, so a nullable JsonElement goes to the default resolver.
        if (type == typeof(JsonElement))
        {
            return new PropertyDefinitionTypeResolution(
                    _propertyDefinitionTypeRepository.Load(typeof(PropertyJsonString)),
                    PropertyDefinitionKind.Value);
        }
        return _defaultBackingTypeResolver.Resolve(type);
    }
}
