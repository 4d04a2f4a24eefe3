/*
 * Stand-in for the CMS host, EPiServer.Core: ContentReference, content interfaces and classes, typed
 * property data, the content provider base, map and manager, language selection, loader options,
 * content resolver contracts, ContentOptions and the cache root key.
 */
using System.Collections.Specialized;
using System.Collections;
using System.Globalization;
using System.Text.Json;
using EPiServer.Data.Entity;
using EPiServer.Filters;
using EPiServer.Security;
using EPiServer.Web.Routing;

namespace EPiServer.Core;

/// <summary>An immutable id and provider name, written "ID" or "ID_ProviderName"; names ignore case.</summary>
public class ContentReference : IEquatable<ContentReference>
{
    public ContentReference(int id) : this(id, null) { }

    public ContentReference(int id, string? providerName) => (ID, ProviderName) = (id, string.IsNullOrEmpty(providerName) ? null : providerName);

    public static ContentReference EmptyReference { get; } = new(0);
    public static ContentReference WasteBasket { get; } = new(2);
    public int ID { get; }
    public string? ProviderName { get; }

    /// <summary>No work ids here: value equality.</summary>
    public bool CompareToIgnoreWorkID(ContentReference? contentReference) => Equals(contentReference);

    public static bool TryParse(string? value, out ContentReference result)
    {
        result = EmptyReference;
        var separator = value?.IndexOf('_') ?? -1;
        if (value is null || !int.TryParse(separator < 0 ? value : value[..separator], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id)
            || separator == value.Length - 1)
            return false;
        result = new ContentReference(id, separator < 0 ? null : value[(separator + 1)..]);
        return true;
    }

    public bool Equals(ContentReference? other) =>
        other is not null && ID == other.ID && string.Equals(ProviderName, other.ProviderName, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as ContentReference);

    public override int GetHashCode() => HashCode.Combine(ID, ProviderName?.ToUpperInvariant());

    public static bool operator ==(ContentReference? left, ContentReference? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(ContentReference? left, ContentReference? right) => !(left == right);

    /// <summary>
    /// This stub writes only "ID" or "ID_ProviderName" and has no work id. EPiServer's
    /// ContentReference also carries a WorkID and writes "ID_WorkID_ProviderName", leaving the work
    /// id empty when there is none (as in "5__Provider"). A string from EPiServer can therefore
    /// parse differently here: in "5_3", the 3 becomes the provider name.
    /// </summary>
    public override string ToString() => ID.ToString(CultureInfo.InvariantCulture) + (ProviderName is null ? "" : "_" + ProviderName);
}

public interface IContentData
{
    PropertyDataCollection Property { get; }
}

public interface IContent : IContentData
{
    string Name { get; set; }
    ContentReference ContentLink { get; set; }
    ContentReference ParentLink { get; set; }
    Guid ContentGuid { get; set; }
    int ContentTypeID { get; set; }
    bool IsDeleted { get; set; }
}

/// <summary>NotCreated is the stand-in's default for content never published.</summary>
public enum VersionStatus { NotCreated, Published }

public interface IVersionable
{
    VersionStatus Status { get; set; }
    bool IsPendingPublish { get; set; }
}

public interface ILocale
{
    CultureInfo Language { get; set; }
}

public interface ILocalizable : ILocale
{
    CultureInfo MasterLanguage { get; set; }
    IEnumerable<CultureInfo> ExistingLanguages { get; set; }
}

/// <summary>After MakeReadOnly, setting a member or a property value throws NotSupportedException.</summary>
public abstract class ContentData : IContentData, IReadOnly
{
    public PropertyDataCollection Property { get; } = new();
    public int ContentTypeID { get; set => field = Writable(value); }
    public bool IsReadOnly { get; private set; }

    public void MakeReadOnly()
    {
        IsReadOnly = true;
        Property.MakeReadOnly();
    }

    private protected T Writable<T>(T value) => IsReadOnly ? throw new NotSupportedException($"The {GetType().Name} is read-only.") : value;
}

public class BasicContent : ContentData, IContent, IVersionable, ILocalizable, IRoutable, IContentSecurable
{
    private readonly ContentAccessControlList _accessControlList = new();
    public string Name { get; set => field = Writable(value); } = "";
    public ContentReference ContentLink { get; set => field = Writable(value); } = ContentReference.EmptyReference;
    public ContentReference ParentLink { get; set => field = Writable(value); } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set => field = Writable(value); }
    public bool IsDeleted { get; set => field = Writable(value); }
    public VersionStatus Status { get; set => field = Writable(value); }
    public bool IsPendingPublish { get; set => field = Writable(value); }
    public CultureInfo Language { get; set => field = Writable(value); } = CultureInfo.InvariantCulture;
    public CultureInfo MasterLanguage { get; set => field = Writable(value); } = CultureInfo.InvariantCulture;
    public IEnumerable<CultureInfo> ExistingLanguages { get; set => field = Writable(value); } = [];
    public string RouteSegment { get; set => field = Writable(value); } = "";

    public ContentAccessControlList GetContentSecurityDescriptor() => _accessControlList;
}

public class PageData : BasicContent
{
    public FilterSortOrder ChildSortOrder { get; set => field = Writable(value); }
}

public class BlockData : ContentData;

public class ContentOptions
{
    public TimeSpan ContentCacheSlidingExpiration { get; set; } = TimeSpan.FromHours(12);
}

public interface IContentCacheKeyCreator
{
    string RootKeyName { get; }
}

public class ContentCacheKeyCreator : IContentCacheKeyCreator
{
    public string RootKeyName => "EPiServer:ContentCacheRoot";
}

public enum PropertyDataType { String, Number, FloatNumber, Boolean, Date, Json, ContentReference, Block }

/// <summary>Holds a PropertyValueType value: others are converted (numbers, text, dates, JSON as text) or refused.</summary>
public abstract class PropertyData
{
    private object? _value;
    private bool _readOnly;
    public string Name { get; set; } = "";
    public int PropertyDefinitionID { get; set; }
    public bool IsRequired { get; set; }
    public bool IsMetaData { get; set; }
    public abstract Type PropertyValueType { get; }

    public object? Value
    {
        get => _value;
        set => _value = _readOnly ? throw new NotSupportedException($"The property '{Name}' is read-only.") : Convert(value);
    }

    internal void MakeReadOnly() => _readOnly = true;

    private object? Convert(object? value)
    {
        var type = PropertyValueType;
        try
        {
            return value switch
            {
                null => null,
                _ when type.IsInstanceOfType(value) => value,
                JsonElement json when type == typeof(string) => json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText(),
                DateTimeOffset date when type == typeof(DateTime) => date.UtcDateTime,
                IConvertible when type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) => System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture),
                _ => throw new InvalidCastException(),
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            throw new ArgumentException($"The property '{Name}' holds {type.Name}, not '{value}' ({value!.GetType().Name}).", nameof(value), e);
        }
    }
}

public class PropertyString : PropertyData { public override Type PropertyValueType => typeof(string); }

public class PropertyNumber : PropertyData { public override Type PropertyValueType => typeof(int); }

public class PropertyFloatNumber : PropertyData { public override Type PropertyValueType => typeof(double); }

public class PropertyBoolean : PropertyData { public override Type PropertyValueType => typeof(bool); }

public class PropertyDate : PropertyData { public override Type PropertyValueType => typeof(DateTime); }

public class PropertyJsonString : PropertyData { public override Type PropertyValueType => typeof(string); }

public class PropertyContentReference : PropertyData { public override Type PropertyValueType => typeof(ContentReference); }

public class PropertyBlock : PropertyData { public override Type PropertyValueType => typeof(BlockData); }

/// <summary>A list property: its value is an IList&lt;T&gt; of the element type.</summary>
public class PropertyCollection(Type elementType) : PropertyData
{
    public override Type PropertyValueType { get; } = typeof(IList<>).MakeGenericType(elementType);
}

public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _properties = [];
    private bool _readOnly;

    public PropertyData? this[string name] => _properties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Add(PropertyData property)
    {
        if (_readOnly) throw new NotSupportedException("The property collection is read-only.");
        if (this[property.Name] is not null) throw new ArgumentException($"There is a property '{property.Name}' already.", nameof(property));
        _properties.Add(property);
    }

    /// <summary>The stand-in's properties hold their values directly: there is nothing to set up.</summary>
    public void InitializeData() { }

    internal void MakeReadOnly()
    {
        _readOnly = true;
        _properties.ForEach(p => p.MakeReadOnly());
    }

    public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ContentProvider
{
    public string ProviderKey { get; private set; } = "";

    public virtual void Initialize(string name, NameValueCollection config)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ProviderKey = name;
    }

    public IContent? Load(ContentReference contentLink, ILanguageSelector languageSelector) =>
        LoadContent(contentLink, languageSelector);

    protected abstract IContent? LoadContent(ContentReference contentLink, ILanguageSelector languageSelector);

    /// <summary>The stand-in keeps no page cache of its own (Load always calls LoadContent): nothing to clear.</summary>
    public virtual void ClearProviderPagesFromCache() { }
}

public class ContentProviderMap
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, ContentProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

    public void AddProvider(ContentProvider provider)
    {
        ArgumentException.ThrowIfNullOrEmpty(provider.ProviderKey, nameof(provider));
        lock (_lock) _providers[provider.ProviderKey] = provider;
    }

    public ContentProvider? GetProvider(string? providerKey)
    {
        lock (_lock) return providerKey is null ? null : _providers.GetValueOrDefault(providerKey);
    }

    public bool RemoveProvider(string providerKey)
    {
        lock (_lock) return _providers.Remove(providerKey);
    }
}

public interface IContentProviderManager
{
    ContentProviderMap ProviderMap { get; }
    ContentProvider? GetProvider(string providerName);
}

public class ContentProviderManager : IContentProviderManager
{
    public ContentProviderMap ProviderMap { get; } = new();

    public ContentProvider? GetProvider(string providerName) => ProviderMap.GetProvider(providerName);
}

public interface ILanguageSelector
{
    CultureInfo? Language { get; }
}

public class LanguageSelector(CultureInfo? language) : ILanguageSelector
{
    public CultureInfo? Language { get; } = language;

    public static LanguageSelector MasterLanguage() => new(null);
}

public class LoaderOptions : IEnumerable<LanguageLoaderOption>
{
    private readonly List<LanguageLoaderOption> _options = [];

    public void Add(LanguageLoaderOption option) => _options.Add(option);

    public IEnumerator<LanguageLoaderOption> GetEnumerator() => _options.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class LanguageLoaderOption
{
    private LanguageLoaderOption(CultureInfo? language) => Language = language;

    internal CultureInfo? Language { get; }

    public static LanguageLoaderOption FallbackWithMaster(CultureInfo? language = null) => new(language);
}

public interface IBlockPropertyFactory
{
    BlockData Create(Guid contentTypeGuid, bool setPropertyValues);
}

public interface IContentResolver
{
    ContentResolveResult? ResolveContent(Guid contentGuid);
    ContentResolveResult? ResolveContent(ContentReference contentLink);
}

public interface IContentBatchResolver : IContentResolver
{
    IEnumerable<ContentResolveResult> ResolveContent(IEnumerable<Guid> contentGuids);
    IEnumerable<ContentResolveResult> ResolveContent(IEnumerable<ContentReference> contentLinks);
}

public class ContentResolveResult
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public Guid UniqueID { get; set; }
}
