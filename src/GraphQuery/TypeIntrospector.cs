/*
 * Fetches a JSON schema document for each source from a configured HTTP endpoint and turns its
 * contentTypes and propertyTypes sections into GraphContentType and GraphPropertyType objects,
 * folding the properties of each type's bases into it. Before any public lookup, a shared
 * "default" document is loaded once under a lock. Selected content types from it, plus the
 * property types their properties reference, go into two caches that later merges and lookups for
 * other sources fall back on. ResolvePropertyTypeAsync tries those caches first, then walks a
 * dotted path through the source's property types. Content-type sequences are lazy, so every
 * enumeration redoes deserialization and merging and yields new objects.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.ContentSources;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

/// <summary>
/// The caches are instance state, so each instance loads the default source once for its own
/// lifetime.
/// </summary>
internal class TypeIntrospector : ITypeIntrospector, IDisposable
{
    /// <summary>
    /// Case-insensitive member matching lets JSON names bind to C# properties whatever their
    /// casing; both deserialization paths share this instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// A single-slot semaphore serializes the one-time load of the default contract.
    /// </summary>
    private readonly SemaphoreSlim _globalContractLock;
    /// <summary>
    /// Holds content types from the default source, keyed by name ignoring case; it is filled only
    /// during the one-time load and read by merges and lookups for every source.
    /// </summary>
    protected readonly Dictionary<string, GraphContentType> GlobalContractContentTypeCache;
    /// <summary>
    /// Holds the property types referenced by the cached content types' properties; the first one
    /// added under a name wins.
    /// </summary>
    protected readonly Dictionary<string, GraphPropertyType> GlobalContractPropertyTypeCache;

    /// <summary>
    /// Set only after the default load completes; volatile so a thread that reads true also sees
    /// the cache writes made before it, which lets the fast path skip the lock.
    /// </summary>
    private volatile bool _globalContractInitialized;

    public TypeIntrospector(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
        _globalContractLock = new SemaphoreSlim(1, 1);
        GlobalContractContentTypeCache = new Dictionary<string, GraphContentType>(StringComparer.OrdinalIgnoreCase);
        GlobalContractPropertyTypeCache = new Dictionary<string, GraphPropertyType>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing final path segment yields a ResolvedType whose property is null rather than an
    /// exception. A missing intermediate segment throws, because a null prop matches no property
    /// type name.
    /// </summary>
    public async Task<ResolvedType?> ResolvePropertyTypeAsync(
        string source,
        string contentType,
        string propertyName,
        CancellationToken cancellationToken = default)
    {
        // The default contract must be loaded first, otherwise the cache check below and the base
        // merges inside GetContentTypes would see empty caches.
        await InitGlobalContentContractAsync(cancellationToken);

        using var document = await LoadDocumentAsync(source, cancellationToken);
        var contentTypes = GetContentTypes(source, document);
        // An exact-case match is preferred, so with both "Page" and "page" present the exact one
        // is chosen; a case-insensitive match comes next, then an exception. Each FirstOrDefault
        // re-enumerates the lazy sequence.
        var type = contentTypes.FirstOrDefault(c => c.Name.Equals(contentType, StringComparison.Ordinal))
                   ?? contentTypes.FirstOrDefault(c =>
                       c.Name.Equals(contentType, StringComparison.OrdinalIgnoreCase))
                   ?? throw CreateContentSourceNotFoundException(
                       $"Could not find content type '{contentType}' in graph source '{source}'.",
                       nameof(ContentSource.SourceType));

        // The whole propertyName, dots included, is the key here; if no property has that name,
        // the name itself is tried against the caches, so a path equal to a cached type name such
        // as "_Item" resolves to that type with no CLR type.
        if (TryResolveFromGlobalContractCache(type.Properties, propertyName, out var cachedType))
        {
            return new ResolvedType(null, cachedType);
        }

        var properties = GetPropertyTypes(source, document)
                         ?? throw CreateContentSourceNotFoundException(
                             $"Could not load property types from graph source '{source}'.",
                             nameof(ContentSource.SourceType));

        GraphProperty? prop = null;
        // For "a.b.c", "a" and "b" must each name a property whose Type matches a property type,
        // whose Properties become the next level; "c" is only looked up.
        var keys = propertyName.Split(".");
        var currentProperties = type.Properties;

        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            currentProperties.TryGetValue(key, out prop);
            // The last segment needs no nested type, so descent stops and prop keeps the final
            // property, or null if absent.
            if (i >= keys.Length - 1)
            {
                continue;
            }

            // An exact-name match is tried first, then a case-insensitive one. Default-contract
            // property types that were inserted at the front of the list win over same-named types
            // from this source.
            var nestedType = properties.FirstOrDefault(p => p.Name.Equals(prop?.Type, StringComparison.Ordinal))
                                 ?.Properties
                             ?? properties.FirstOrDefault(p =>
                                     p.Name.Equals(prop?.Type, StringComparison.OrdinalIgnoreCase))
                                 ?.Properties
                             ?? throw CreateInvalidOperationException(
                                 $"Could not resolve property '{key}' for type '{contentType}' in graph source '{source}'.",
                                 propertyName);

            currentProperties = nestedType;
        }

        return new ResolvedType(prop?.GetClrType(), prop);
    }

    /// <summary>
    /// Turns every null result of TryLoadDocumentAsync (no base address, 400, 404) into
    /// ContentSourceNotFoundException; the caller owns the returned JsonDocument.
    /// </summary>
    public virtual async Task<JsonDocument> LoadDocumentAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        return await TryLoadDocumentAsync(source, cancellationToken)
               ?? throw CreateContentSourceNotFoundException(
                   $"Could not load graph source with id '{source}'.",
                   nameof(ContentSource.SourceKey));
    }

    public virtual async Task<JsonDocument?> TryLoadDocumentAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        // The named client supplies the base address; without one the source is treated as absent
        // rather than as an error.
        var httpClient = _httpClientFactory.CreateClient(GraphConstants.HttpClientName);

        if (httpClient.BaseAddress is null)
        {
            return null;
        }

        using var requestMessage = new HttpRequestMessage(
            HttpMethod.Get,
            $"api/content/v3/types?id={source}");

        using var response = await httpClient.SendAsync(requestMessage, cancellationToken);

        // A body that is the JSON literal null deserializes to null and throws; any other
        // successful body is returned as a document.
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken)
                   ?? throw CreateContentSourceNotFoundException(
                       $"Could not load content types from source with id '{source}'.",
                       nameof(ContentSource.SourceType));
        }

        // 400 and 404 both mean the source is unknown, which lets the Try methods probe without
        // catching exceptions.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest ||
            response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        // Any other status, such as 500, surfaces as HttpRequestException carrying the response
        // body as its message along with the status code.
        throw new HttpRequestException(
            await response.Content.ReadAsStringAsync(cancellationToken),
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Returns content-type names without deserializing the types; the result is null when the
    /// source is absent or its contentTypes is not an object. The set ignores case, so "Page" and
    /// "page" count once, and the document is disposed here because only the names leave the
    /// method.
    /// </summary>
    public async Task<IReadOnlySet<string>?> TryGetContentTypeNamesAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        using var doc = await TryLoadDocumentAsync(source, cancellationToken);
        if (doc is null)
        {
            return null;
        }

        if (!doc.RootElement.TryGetProperty("contentTypes", out var contentTypes) ||
            contentTypes.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return contentTypes.EnumerateObject()
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the default contract first for the same reason as ResolvePropertyTypeAsync; the
    /// returned sequence reads the document only when enumerated.
    /// </summary>
    public async Task<IEnumerable<GraphContentType>> GetContentTypesAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        await InitGlobalContentContractAsync(cancellationToken);
        var document = await LoadDocumentAsync(source, cancellationToken);
        return GetContentTypes(source, document);
    }

    /// <summary>
    /// Returns a materialized list holding the source's own property types plus its content types
    /// exposed as property types.
    /// </summary>
    public async Task<IEnumerable<GraphPropertyType>> GetPropertyTypesAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        await InitGlobalContentContractAsync(cancellationToken);

        var document = await LoadDocumentAsync(source, cancellationToken);
        return GetPropertyTypes(source, document);
    }

    /// <summary>
    /// The unlocked check keeps the common path lock-free, and the second check under the lock
    /// stops a waiting thread from loading again. If loading throws, the flag stays false and the
    /// next call retries.
    /// </summary>
    internal async Task InitGlobalContentContractAsync(CancellationToken cancellationToken = default)
    {
        if (_globalContractInitialized)
        {
            return;
        }

        // Cancellation while waiting throws before the try, so Release is never called for a slot
        // that was not taken.
        await _globalContractLock.WaitAsync(cancellationToken);

        try
        {
            if (_globalContractInitialized)
            {
                return;
            }

            const string globalContractId = "default";
            await LoadGlobalContentTypesAsync(globalContractId, cancellationToken);

            _globalContractInitialized = true;
        }
        finally
        {
            _globalContractLock.Release();
        }
    }

    /// <summary>
    /// On the first run both caches are empty, so the merges and registrations inside
    /// GetPropertyTypes and GetContentTypes use only types within this document.
    /// </summary>
    protected virtual async Task LoadGlobalContentTypesAsync(string source, CancellationToken cancellationToken)
    {
        using var document = await LoadDocumentAsync(source, cancellationToken);
        var propertyTypes = GetPropertyTypes(source, document)
                            ?? throw new InvalidOperationException(
                                $"Could not load property types from graph '{source}'.");

        var contentTypes = GetContentTypes(source, document);

        RegisterContentTypesAsPropertyTypes(contentTypes, propertyTypes);
        RegisterGlobalContentTypes(contentTypes, propertyTypes);
    }

    /// <summary>
    /// _Item, _AssetItem and _ImageItem must exist in the default source or the load throws and is
    /// retried on the next call; _ChangesetItem is cached only when present.
    /// </summary>
    private void RegisterGlobalContentTypes(IEnumerable<GraphContentType> contentTypes,
        IEnumerable<GraphPropertyType> graphPropertiesTypes)
    {
        AddGlobalContentTypeProperties("_Item", contentTypes, graphPropertiesTypes);
        AddGlobalContentTypeProperties("_AssetItem", contentTypes, graphPropertiesTypes);
        AddGlobalContentTypeProperties("_ImageItem", contentTypes, graphPropertiesTypes);
        if (contentTypes.Any(c => c.Name.Equals("_ChangesetItem", StringComparison.OrdinalIgnoreCase)))
        {
            AddGlobalContentTypeProperties("_ChangesetItem", contentTypes, graphPropertiesTypes);
        }
    }

    /// <summary>
    /// Caches one content type, then for each of its properties the property type whose name equals
    /// the property's Type exactly (ordinal, unlike the caches); properties with no such type are
    /// skipped. A type already cached is left as it is, so a retried load adds nothing twice.
    /// </summary>
    private void AddGlobalContentTypeProperties(string contentType, IEnumerable<GraphContentType> contentTypes,
        IEnumerable<GraphPropertyType> graphPropertiesTypes)
    {
        var type = contentTypes.FirstOrDefault(c => c.Name.Equals(contentType, StringComparison.Ordinal))
                   ?? contentTypes.FirstOrDefault(c =>
                       c.Name.Equals(contentType, StringComparison.OrdinalIgnoreCase))
                   ?? throw CreateContentSourceNotFoundException(
                       $"Could not find content type '{contentType}' in graph source 'default'.",
                       nameof(ContentSource.SourceType));
        // Cache keys ignore case, so "_item" and "_Item" share one entry.
        if (!GlobalContractContentTypeCache.TryGetValue(type.Name, out _))
        {
            GlobalContractContentTypeCache.Add(type.Name, type);
            foreach (var property in type.Properties)
            {
                var targetPropertyType =
                    graphPropertiesTypes.FirstOrDefault(p =>
                        p.Name ==
                        property.Value
                            .Type);
                if (targetPropertyType is null)
                {
                    continue;
                }

                // Case duplicates in the property type's properties are folded before the type is
                // shared through the cache.
                NormalizeProperties(targetPropertyType.Properties, targetPropertyType.Name);
                // TryAdd keeps the first property type registered under a name when several cached
                // content types reference it.
                GlobalContractPropertyTypeCache.TryAdd(targetPropertyType.Name, targetPropertyType);
            }
        }
    }

    /// <summary>
    /// The key is the direct property's Type if that property exists, else propertyName itself, and
    /// the property-type cache is searched before the content-type cache. For example, a property
    /// "image" of Type "ImageMedia" returns the cached property type "ImageMedia" if one is
    /// present.
    /// </summary>
    private bool TryResolveFromGlobalContractCache(
        Dictionary<string, GraphProperty> properties,
        string propertyName, out IGraphType? type)
    {
        type = null;
        properties.TryGetValue(propertyName, out var property);

        var key = property?.Type ?? (propertyName ?? string.Empty);
        if (key is not null)
        {
            if (GlobalContractPropertyTypeCache.TryGetValue(
                    key,
                    out var resolvedType))
            {
                type = resolvedType;
                return true;
            }

            if (GlobalContractContentTypeCache.TryGetValue(
                    key,
                    out var resolvedContentType))
            {
                type = resolvedContentType;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Attaches the member or path that failed under Data["Name"] so callers can report it; a null
    /// name leaves Data untouched.
    /// </summary>
    private static InvalidOperationException CreateInvalidOperationException(string message, string? memberName)
    {
        var ex = new InvalidOperationException(message);
        if (memberName is not null)
        {
            ex.Data["Name"] = memberName;
        }

        return ex;
    }

    private static ContentSourceNotFoundException CreateContentSourceNotFoundException(string message,
        string? memberName)
    {
        var ex = new ContentSourceNotFoundException(message);
        if (memberName is not null)
        {
            ex.Data["Name"] = memberName;
        }

        return ex;
    }

    /// <summary>
    /// Builds a new list on every call: declared property types first, then content types appended,
    /// with default-contract types inserted at the front. A document without propertyTypes still
    /// yields the content-type entries, and the result is never null.
    /// </summary>
    private List<GraphPropertyType> GetPropertyTypes(string source, JsonDocument content)
    {
        var graphPropertyTypes = new List<GraphPropertyType>();

        if (content.RootElement.TryGetProperty("propertyTypes", out var propertyTypesJson))
        {
            graphPropertyTypes.AddRange(ExtractPropertyTypes(propertyTypesJson));
        }

        var contentTypes = GetContentTypes(source, content);
        RegisterContentTypesAsPropertyTypes(contentTypes, graphPropertyTypes);

        return graphPropertyTypes;
    }

    private void RegisterContentTypesAsPropertyTypes(IEnumerable<GraphContentType> contentTypes,
        List<GraphPropertyType> propertyTypes)
    {
        foreach (var contentType in contentTypes)
        {
            if (string.IsNullOrEmpty(contentType.Name))
            {
                continue;
            }

            // The runtime entry shares the content type's Properties dictionary, so later changes
            // to one show in the other. An existing property type with the same name in any case
            // takes precedence.
            if (propertyTypes.Find(p =>
                    p.Name.Equals(contentType.Name, StringComparison.OrdinalIgnoreCase)) is null)
            {
                propertyTypes.Add(
                    new GraphPropertyType
                    {
                        Name = contentType.Name,
                        Properties = contentType.Properties,
                        Abstract = contentType.Abstract,
                        IsRuntime = true
                    });
            }

            // For a content type that is also in the default contract, the cached property types
            // its properties reference go to index 0, so exact-name FirstOrDefault searches find
            // them before any same-named type from this document. Repeated inserts do not change
            // which entry is found first.
            if (GlobalContractContentTypeCache.TryGetValue(contentType.Name, out var globalType))
            {
                foreach (var property in globalType.Properties)
                {
                    if (GlobalContractPropertyTypeCache.TryGetValue(
                            property.Value.Type,
                            out var targetPropertyType))
                    {
                        propertyTypes.Insert(0, targetPropertyType);
                    }
                }
            }

            // if content type is abstract, register the property type with the name of the interface
            if (!contentType.Abstract)
            {
                continue;
            }

            var name = GetInterfaceTypeName(contentType);

            if (propertyTypes.Find(p =>
                    p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is null)
            {
                propertyTypes.Add(
                    new GraphPropertyType
                    {
                        Name = name,
                        Properties = contentType.Properties,
                        Abstract = true,
                        IsRuntime = true
                    });
            }
        }
    }

    /// <summary>
    /// The leading underscore stays in front of the I: "_Block" becomes "_IBlock" and "Block"
    /// becomes "IBlock".
    /// </summary>
    private static string GetInterfaceTypeName(GraphContentType interfaceType)
    {
        var name = interfaceType.Name;
        return name.StartsWith('_')
            ? $"_I{name[1..]}"
            : $"I{interfaceType.Name}";
    }

    /// <summary>
    /// A missing contentTypes throws at once, but the returned sequence is lazy, and
    /// deserialization, normalization and merging run again on each enumeration.
    /// </summary>
    private IEnumerable<GraphContentType> GetContentTypes(string source, JsonDocument doc)
    {
        if (!doc.RootElement.TryGetProperty("contentTypes", out var contentTypeElement))
        {
            throw CreateContentSourceNotFoundException($"Could not load content types from graph source '{source}'.",
                nameof(ContentSource.SourceType));
        }

        return ExtractContentTypes(source, contentTypeElement);
    }

    /// <summary>
    /// Bases named in ContentType are looked up first in this document (ordinal names) and then in
    /// the default-contract cache; other names are ignored. A type already being merged further up
    /// the path is not merged again, so types that list each other as bases end.
    /// </summary>
    private void MergeBaseContentTypeProperties(
        string source,
        GraphContentType graphContentType,
        IDictionary<string, GraphContentType> baseGraphContentTypes,
        HashSet<string>? path = null)
    {
        path ??= new HashSet<string>(StringComparer.Ordinal);
        if (!path.Add(graphContentType.Name))
        {
            return;
        }

        NormalizeProperties(graphContentType.Properties, graphContentType.Name);
        foreach (var contentTypeName in graphContentType.ContentType)
        {
            if (baseGraphContentTypes.TryGetValue(contentTypeName, out var baseGraphContentType))
            {
                MergeBaseContentTypeProperties(source, baseGraphContentType, baseGraphContentTypes, path);
                // Merging the base's own bases before copying from it means a grandparent's
                // properties reach the derived type in one pass.
                MergeContentTypeProperties(graphContentType, baseGraphContentType);
                continue;
            }

            // A base found only in the default contract is added to the dictionary, once under its
            // cached name, so it is returned with this source's types. A copy of the cached instance
            // is passed on, so merges into it leave the cache, which other lookups read at the same
            // time, unchanged.
            if (GlobalContractContentTypeCache.TryGetValue(contentTypeName, out var cachedType))
            {
                var globalType = cachedType with { Properties = new(cachedType.Properties, cachedType.Properties.Comparer) };
                baseGraphContentTypes.TryAdd(globalType.Name, globalType);
                MergeBaseContentTypeProperties(source, globalType, baseGraphContentTypes, path);
                MergeContentTypeProperties(graphContentType, globalType);
            }
        }

        path.Remove(graphContentType.Name);
    }

    /// <summary>
    /// Copies base properties that the derived type lacks, comparing names without case. For
    /// example, a derived "title": String with a base "Title": String keeps the derived entry, a
    /// base "Title": Int throws, and a base "summary" is added.
    /// </summary>
    private static void MergeContentTypeProperties(
        GraphContentType graphContentType,
        GraphContentType baseContentType)
    {
        foreach (var baseProperty in baseContentType.Properties)
        {
            var matchingProperty = graphContentType.Properties.FirstOrDefault(p =>
                p.Key.Equals(baseProperty.Key, StringComparison.OrdinalIgnoreCase));
            // When no key matches, FirstOrDefault returns a default pair whose Key is null.
            if (matchingProperty.Key is not null)
            {
                if (matchingProperty.Value.Type != baseProperty.Value.Type)
                {
                    throw CreateInvalidOperationException(
                        $"The property '{baseProperty.Key}' in content type '{graphContentType.Name}' has different type in base content type '{baseContentType.Name}'.",
                        nameof(ContentSource.SourceType));
                }
            }
            else
            {
                graphContentType.Properties.Add(baseProperty.Key, baseProperty.Value);
            }
        }
    }

    /// <summary>
    /// Merging iterates the original dictionary while additions go to an ordinal copy, because
    /// adding to a dictionary during its enumeration throws. Results are yielded from the copy so
    /// that default-contract bases pulled in are included.
    /// </summary>
    private IEnumerable<GraphContentType> ExtractContentTypes(string source, JsonElement contentTypeElement)
    {
        var graphContentTypes = DeserializeContentTypes(source, contentTypeElement);
        NormalizeContentTypes(graphContentTypes);

        var graphContentTypeCopy = new Dictionary<string, GraphContentType>(graphContentTypes, StringComparer.Ordinal);
        foreach (var keyValuePair in graphContentTypes)
        {
            MergeBaseContentTypeProperties(source, keyValuePair.Value, graphContentTypeCopy);
        }

        foreach (var keyValuePair in graphContentTypeCopy)
        {
            yield return keyValuePair.Value;
        }
    }

    /// <summary>
    /// A JSON null gives a null dictionary and is reported as InvalidOperationException with
    /// SourceKey attached; malformed JSON is wrapped with the original exception kept as inner.
    /// </summary>
    private static IDictionary<string, GraphContentType> DeserializeContentTypes(string source, JsonElement contentType)
    {
        try
        {
            return JsonSerializer.Deserialize<IDictionary<string, GraphContentType>>(
                       contentType,
                       JsonSerializerOptions)
                   ?? throw CreateInvalidOperationException(
                       $"Deserialized content types are null for graph source '{source}'.",
                       nameof(ContentSource.SourceKey));
        }
        catch (JsonException jsonException)
        {
            throw new InvalidOperationException(
                $"Failed to deserialize content types for graph source '{source}'.", jsonException);
        }
        catch (ArgumentNullException argNullException)
        {
            throw new InvalidOperationException(
                $"Content type element is null for graph source '{source}'.", argNullException);
        }
    }

    private static void NormalizeContentTypes(IDictionary<string, GraphContentType> contentTypes)
    {
        foreach (var keyValuePair in contentTypes)
        {
            // The JSON key overrides any name in the type body, since every later lookup goes by
            // Name.
            keyValuePair.Value.Name = keyValuePair.Key;
            // Sanity-check for empty or nulled props.
            keyValuePair.Value.Properties ??= new Dictionary<string, GraphProperty>();
            NormalizeProperties(keyValuePair.Value.Properties, keyValuePair.Value.Name);
        }
    }

    /// <summary>
    /// A JSON null yields an empty dictionary rather than an exception; the sequence is lazy and
    /// GetPropertyTypes consumes it at once via AddRange.
    /// </summary>
    private static IEnumerable<GraphPropertyType> ExtractPropertyTypes(JsonElement propertyTypes)
    {
        var graphPropertyTypes =
            JsonSerializer.Deserialize<IDictionary<string, GraphPropertyType>>(propertyTypes,
                JsonSerializerOptions) ?? Enumerable.Empty<KeyValuePair<string, GraphPropertyType>>()
                .ToDictionary(x => x.Key, x => x.Value);

        foreach (var keyValuePair in graphPropertyTypes)
        {
            // The JSON key becomes the Name for the same reason as in NormalizeContentTypes.
            keyValuePair.Value.Name = keyValuePair.Key;
            if (keyValuePair.Value.Properties is not null)
            {
                NormalizeProperties(keyValuePair.Value.Properties, keyValuePair.Value.Name);
            }
            else
            {
                keyValuePair.Value.Properties = new Dictionary<string, GraphProperty>();
            }

            yield return keyValuePair.Value;
        }
    }

    /// <summary>
    /// Folds keys that differ only in case into one, keeping the first key's spelling and giving
    /// each property a copy whose Name equals its key. Same-typed duplicates collapse and
    /// differently typed ones throw; for example, {"title": String, "Title": String} leaves only
    /// "title".
    /// </summary>
    private static void NormalizeProperties(Dictionary<string, GraphProperty>? properties, string graphTypeName)
    {
        if (properties is null)
        {
            return;
        }

        var outputDictionary = new Dictionary<string, GraphProperty>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < properties.Count; i++)
        {
            var keyValuePair = properties.ElementAt(i);
            if (!outputDictionary.ContainsKey(keyValuePair.Key))
            {
                var value = keyValuePair.Value with { Name = keyValuePair.Key };
                outputDictionary.Add(keyValuePair.Key, value);
            }
            else if (outputDictionary[keyValuePair.Key].Type != keyValuePair.Value.Type)
            {
                throw CreateInvalidOperationException(
                    $"The property '{keyValuePair.Key}' in graph type '{graphTypeName}' has different types. One is '{outputDictionary[keyValuePair.Key].Type}' and the other is '{keyValuePair.Value.Type}'.",
                    nameof(ContentSource.SourceType));
            }
        }

        // The same dictionary instance is refilled rather than replaced, so every holder of it,
        // such as a runtime property type sharing it, sees the result. Its own comparer is
        // unchanged and keeps deciding the case rules of later lookups.
        properties.Clear();
        foreach (var keyValuePair in outputDictionary)
        {
            properties.Add(keyValuePair.Key, keyValuePair.Value);
        }
    }


    /// <summary>
    /// After disposal, a call that still has to load the default contract fails when it waits on
    /// the semaphore.
    /// </summary>
    public void Dispose()
    {
        _globalContractLock.Dispose();
    }
}
