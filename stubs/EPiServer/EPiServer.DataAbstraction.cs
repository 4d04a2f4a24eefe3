/*
 * Stand-in for the CMS host, EPiServer.DataAbstraction: content types, property definitions and
 * types, the in-memory repositories and resolvers, and the identity mapping service.
 */
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public enum ContentTypeBase { Undefined, Page, Block, Image }

public enum PropertyDefinitionKind { Value, List }

public class ContentTypeReference(Guid guid, string name)
{
    public Guid GUID { get; } = guid;
    public string Name { get; } = name;
}

public class ContentType
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public Guid GUID { get; set; }
    public string? DisplayName { get; set; }
    public string? Source { get; set; }
    public bool IsContract { get; set; }
    public bool IsAvailable { get; set; }
    public Type? ModelType { get; set; }
    public ContentTypeBase Base { get; set; }
    public IEnumerable<ContentTypeReference> Contracts { get; set; } = [];
    public IList<PropertyDefinition> PropertyDefinitions { get; private set; } = new List<PropertyDefinition>();

    public ContentType CreateWritableClone()
    {
        var clone = (ContentType)MemberwiseClone();
        clone.Contracts = (Contracts ?? []).ToList();
        clone.PropertyDefinitions = PropertyDefinitions.Select(p => (PropertyDefinition)p.Clone()).ToList();
        return clone;
    }

    public ContentTypeReference ToReference() => new(GUID, Name);
}

public class PropertyDefinition
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public PropertyDefinitionType Type { get; set; } = null!;
    public PropertyDefinitionKind Kind { get; set; }
    public ContentTypeReference? ItemTypeReference { get; set; }
    public bool Required { get; set; }
    public bool DisplayEditUI { get; set; }

    internal object Clone() => MemberwiseClone();
}

public class PropertyDefinitionType(int id, PropertyDataType dataType, Type definitionType)
{
    public int ID { get; } = id;
    public PropertyDataType DataType { get; } = dataType;
    public Type DefinitionType { get; } = definitionType;
}

public class PropertyDefinitionTypeResolution(PropertyDefinitionType type, PropertyDefinitionKind kind)
{
    public PropertyDefinitionType Type { get; } = type;
    public PropertyDefinitionKind Kind { get; } = kind;
}

public interface IPropertyDefinitionTypeRepository
{
    PropertyDefinitionType Load(Type propertyDataType);
    PropertyDefinitionType Load(PropertyDataType dataType);
}

public interface IBackingTypeResolver
{
    PropertyDefinitionTypeResolution? Resolve(Type type);
}

public interface IPropertyDefinitionRepository
{
    PropertyDefinition? Load(int id);
}

public interface IContentTypeRepository
{
    ContentType? Load(string name);
    ContentType? Load(Guid guid);
    ContentType? Load(int id);
    void Save(IEnumerable<ContentType> contentTypes);
}

public interface IContentTypeBaseResolver
{
    Type? Resolve(ContentTypeBase contentTypeBase);
}

/// <summary>
/// Stores deep copies. Save matches a stored type by ID when set, else by GUID, else adds it, and
/// gives ids (and empty GUIDs) on the saved instances. Names are unique ignoring case, as Load(name).
/// </summary>
public class ContentTypeRepository : IContentTypeRepository, IPropertyDefinitionRepository
{
    private readonly Lock _lock = new();
    private readonly List<ContentType> _types = [];
    private int _lastTypeId, _lastPropertyId;

    /// <summary>
    /// Each Load gives back the stored instance itself, which stays writable, so edits to it change
    /// the store without a Save. EPiServer's repository gives read-only content types, which must
    /// be copied with CreateWritableClone before any edit.
    /// </summary>
    public ContentType? Load(string name) => Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    public ContentType? Load(Guid guid) => guid == Guid.Empty ? null : Find(t => t.GUID == guid);

    public ContentType? Load(int id) => id == 0 ? null : Find(t => t.ID == id);

    PropertyDefinition? IPropertyDefinitionRepository.Load(int id)
    {
        lock (_lock) return id == 0 ? null : _types.SelectMany(t => t.PropertyDefinitions).FirstOrDefault(p => p.ID == id);
    }

    public void Save(IEnumerable<ContentType> contentTypes)
    {
        var batch = contentTypes.Distinct().ToList();
        lock (_lock)
        {
            var targets = batch.Select(FindStoredIndex).ToList();
            for (var i = 0; i < batch.Count; i++)
            {
                var name = batch[i].Name;
                ArgumentException.ThrowIfNullOrEmpty(name, nameof(contentTypes));
                var stored = _types.FindIndex(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if ((stored >= 0 && !targets.Contains(stored)) || batch.Skip(i + 1).Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A content type named '{name}' exists already.");
            }

            for (var i = 0; i < batch.Count; i++)
            {
                var (type, target) = (batch[i], targets[i]);
                type.ID = type.ID != 0 ? type.ID : target >= 0 ? _types[target].ID : _lastTypeId + 1;
                _lastTypeId = Math.Max(_lastTypeId, type.ID);
                if (type.GUID == Guid.Empty)
                    type.GUID = target >= 0 ? _types[target].GUID : Guid.NewGuid();
                foreach (var property in type.PropertyDefinitions)
                {
                    property.ID = property.ID != 0 ? property.ID : _lastPropertyId + 1;
                    _lastPropertyId = Math.Max(_lastPropertyId, property.ID);
                }

                if (target >= 0) _types[target] = type.CreateWritableClone();
                else _types.Add(type.CreateWritableClone());
            }
        }
    }

    private int FindStoredIndex(ContentType type)
    {
        var index = type.ID != 0 ? _types.FindIndex(t => t.ID == type.ID) : -1;
        return index >= 0 || type.GUID == Guid.Empty ? index : _types.FindIndex(t => t.GUID == type.GUID);
    }

    private ContentType? Find(Predicate<ContentType> match)
    {
        lock (_lock) return _types.Find(match);
    }
}

public class PropertyDefinitionTypeRepository : IPropertyDefinitionTypeRepository
{
    private readonly PropertyDefinitionType[] _types = [.. new[] // in PropertyDataType order
    {
        typeof(PropertyString), typeof(PropertyNumber), typeof(PropertyFloatNumber), typeof(PropertyBoolean),
        typeof(PropertyDate), typeof(PropertyJsonString), typeof(PropertyContentReference), typeof(PropertyBlock),
    }.Select((type, i) => new PropertyDefinitionType(i + 1, (PropertyDataType)i, type))];

    public PropertyDefinitionType Load(Type propertyDataType) => Array.Find(_types, t => t.DefinitionType == propertyDataType)
        ?? throw new ArgumentException($"No property definition type for {propertyDataType}.", nameof(propertyDataType));

    public PropertyDefinitionType Load(PropertyDataType dataType) => Array.Find(_types, t => t.DataType == dataType)
        ?? throw new ArgumentException($"No property definition type for {dataType}.", nameof(dataType));
}

public class BackingTypeResolver(IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository) : IBackingTypeResolver
{
    private static readonly Dictionary<Type, Type> BackingTypes = new()
    {
        [typeof(string)] = typeof(PropertyString),
        [typeof(int)] = typeof(PropertyNumber),
        [typeof(double)] = typeof(PropertyFloatNumber),
        [typeof(bool)] = typeof(PropertyBoolean),
        [typeof(DateTime)] = typeof(PropertyDate),
        [typeof(ContentReference)] = typeof(PropertyContentReference),
    };

    /// <summary>
    /// Only these six exact CLR types resolve, and always as the Value kind; any other type gives
    /// null, including IList&lt;T&gt;. EPiServer's resolver also maps list types such as
    /// IList&lt;string&gt; to the List kind.
    /// </summary>
    public PropertyDefinitionTypeResolution? Resolve(Type type) => BackingTypes.TryGetValue(type, out var backingType)
        ? new(propertyDefinitionTypeRepository.Load(backingType), PropertyDefinitionKind.Value)
        : null;
}

public class ContentTypeBaseResolver : IContentTypeBaseResolver
{
    public Type? Resolve(ContentTypeBase contentTypeBase) => contentTypeBase switch
    {
        ContentTypeBase.Page => typeof(PageData),
        ContentTypeBase.Block => typeof(BlockData),
        _ => null,
    };
}

public class MappedIdentity(string providerName, string providerUniqueId, Guid contentGuid, ContentReference contentLink)
{
    public string ProviderName { get; } = providerName;
    public string ProviderUniqueId { get; } = providerUniqueId;
    public Guid ContentGuid { get; } = contentGuid;
    public ContentReference ContentLink { get; } = contentLink;
}

/// <summary>One identity per provider name (ignoring case) and id; a new one gets a new GUID and a counter's id.</summary>
public class IdentityMappingService
{
    private readonly Lock _lock = new();
    private readonly List<MappedIdentity> _identities = [];
    private int _lastId;

    public virtual MappedIdentity? Get(ContentReference contentLink) => Find(i => i.ContentLink == contentLink);

    public virtual MappedIdentity? Get(Guid contentGuid) => Find(i => i.ContentGuid == contentGuid);

    public virtual MappedIdentity? Get(string providerName, string providerUniqueId, bool createMissingMapping)
    {
        ArgumentException.ThrowIfNullOrEmpty(providerName);
        lock (_lock)
        {
            var identity = _identities.Find(i => IsProvider(i, providerName) && string.Equals(i.ProviderUniqueId, providerUniqueId, StringComparison.Ordinal));
            if (identity is null && createMissingMapping)
            {
                identity = new MappedIdentity(providerName, providerUniqueId, Guid.NewGuid(), new ContentReference(++_lastId, providerName));
                _identities.Add(identity);
            }

            return identity;
        }
    }

    public virtual IEnumerable<MappedIdentity> List(string providerName)
    {
        lock (_lock) return _identities.Where(i => IsProvider(i, providerName)).ToList();
    }

    public virtual void Delete(IEnumerable<Guid> contentGuids)
    {
        var guids = contentGuids.ToHashSet();
        lock (_lock) _identities.RemoveAll(i => guids.Contains(i.ContentGuid));
    }

    private static bool IsProvider(MappedIdentity identity, string providerName) =>
        string.Equals(identity.ProviderName, providerName, StringComparison.OrdinalIgnoreCase);

    private MappedIdentity? Find(Predicate<MappedIdentity> match)
    {
        lock (_lock) return _identities.Find(match);
    }
}
