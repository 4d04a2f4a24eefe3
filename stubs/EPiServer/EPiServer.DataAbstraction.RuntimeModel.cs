/*
 * Stand-in for the CMS host, EPiServer.DataAbstraction.RuntimeModel: content type class models.
 */
using System.Reflection;

namespace EPiServer.DataAbstraction.RuntimeModel;

public class PropertyDefinitionModel(string name)
{
    public string Name { get; } = name;
}

public class ContentTypeModel(IEnumerable<PropertyDefinitionModel> propertyDefinitionModels)
{
    public IEnumerable<PropertyDefinitionModel> PropertyDefinitionModels { get; } = propertyDefinitionModels;
}

public interface IContentTypeModelRepository
{
    ContentTypeModel? GetContentTypeModel(Type? modelType);
}

public class ContentTypeModelRepository : IContentTypeModelRepository
{
    /// <summary>One property model per public instance property the type declares itself; null for null.</summary>
    public ContentTypeModel? GetContentTypeModel(Type? modelType) =>
        modelType is null
            ? null
            : new ContentTypeModel(modelType
                .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Select(p => new PropertyDefinitionModel(p.Name))
                .ToList());
}
