/*
 * Stand-in for the CMS host, EPiServer.ContentSources.Schemas: source and type schema descriptions.
 */
namespace EPiServer.ContentSources.Schemas;

public class SourceSchemaReference(string? id, string? label, string? description)
{
    public string? Id { get; } = id;
    public string? Label { get; } = label;
    public string? Description { get; } = description;
}

public class SourceSchema
{
    public string Key { get; set; } = "";
    public IEnumerable<TypeSchema> ContentTypes { get; set; } = [];
    public IEnumerable<TypeSchema> PropertyTypes { get; set; } = [];
}

public class TypeSchema
{
    public string Key { get; set; } = "";
    public bool Abstract { get; set; }
    public IEnumerable<TypeSchema> BaseTypes { get; set; } = [];
    public string? Description { get; set; }
    public IEnumerable<PropertySchema> Properties { get; set; } = [];
}

public class PropertySchema(string name, TypeReference type, bool searchable, bool index)
{
    public string Name { get; } = name;
    public TypeReference Type { get; } = type;
    public bool Searchable { get; } = searchable;
    public bool Index { get; } = index;
}

public class TypeReference(string type)
{
    public string Type { get; } = type;
}
