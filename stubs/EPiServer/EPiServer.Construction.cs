/*
 * Stand-in for the CMS host, EPiServer.Construction: the content factory, which creates content and
 * blocks of a content type with one typed property per property definition.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Construction;

public class BuildingContext(ContentType contentType)
{
    public ContentType ContentType { get; } = contentType;
    public bool SetPropertyValues { get; set; }
}

public interface IContentFactory
{
    IContentData CreateContent(ContentType contentType, BuildingContext buildingContext);
}

/// <summary>
/// Creates the ModelType when set, else PageData for Page, a shared block (BlockData and IContent)
/// for Block, else BasicContent. No defaults exist here: SetPropertyValues leaves values null.
/// </summary>
public class ContentFactory(IContentTypeRepository contentTypeRepository) : IContentFactory, IBlockPropertyFactory
{
    public IContentData CreateContent(ContentType contentType, BuildingContext buildingContext)
    {
        var content = contentType.ModelType is { } modelType
            ? Activator.CreateInstance(modelType, nonPublic: true) as IContentData
              ?? throw new InvalidOperationException($"The model type '{modelType}' of '{contentType.Name}' is not content data.")
            : contentType.Base switch
            {
                ContentTypeBase.Page => new PageData(),
                ContentTypeBase.Block => new SharedBlock(),
                _ => new BasicContent(),
            };
        AddProperties(content, contentType);
        return content;
    }

    public BlockData Create(Guid contentTypeGuid, bool setPropertyValues)
    {
        var contentType = contentTypeRepository.Load(contentTypeGuid)
            ?? throw new ArgumentException($"There is no content type with the GUID '{contentTypeGuid}'.", nameof(contentTypeGuid));
        var block = contentType.ModelType is { } modelType && typeof(BlockData).IsAssignableFrom(modelType)
            ? (BlockData)Activator.CreateInstance(modelType, nonPublic: true)!
            : new BlockData();
        AddProperties(block, contentType);
        return block;
    }

    private static void AddProperties(IContentData content, ContentType contentType)
    {
        if (content is ContentData contentData)
            contentData.ContentTypeID = contentType.ID;
        foreach (var definition in contentType.PropertyDefinitions)
        {
            var definitionType = definition.Type?.DefinitionType;
            if (definitionType is null || Activator.CreateInstance(definitionType) is not PropertyData property)
                throw new InvalidOperationException($"The property '{definition.Name}' of '{contentType.Name}' has no property data type.");
            if (definition.Kind == PropertyDefinitionKind.List)
                property = new PropertyCollection(property.PropertyValueType);
            (property.Name, property.PropertyDefinitionID, property.IsRequired, property.IsMetaData) = (definition.Name, definition.ID, definition.Required, false);
            content.Property.Add(property);
        }
    }

    private sealed class SharedBlock : BlockData, IContent
    {
        public string Name { get; set => field = Writable(value); } = "";
        public ContentReference ContentLink { get; set => field = Writable(value); } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set => field = Writable(value); } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set => field = Writable(value); }
        public bool IsDeleted { get; set => field = Writable(value); }
    }
}
