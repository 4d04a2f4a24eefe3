/*
 * Resolves the CLR type of a property on a Graph content type and memoizes it per content type and
 * property name in one dictionary shared through the synchronized object cache. A lookup reads the
 * dictionary first. On a miss it asks the type introspector and stores only non-null answers, so
 * an unresolved property is asked for again on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Framework.Cache;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;

internal class TypeIntrospectorCache
{
    private readonly ITypeIntrospector _typeIntrospector;
    private readonly ISynchronizedObjectInstanceCache _cache;

    private readonly IContentCacheKeyCreator _contentCacheKeyCreator;

    public TypeIntrospectorCache(ITypeIntrospector typeIntrospector, ISynchronizedObjectInstanceCache cache, IContentCacheKeyCreator contentCacheKeyCreator)
    {
        _typeIntrospector = typeIntrospector;
        _cache = cache;
        _contentCacheKeyCreator = contentCacheKeyCreator;
    }
    public async ValueTask<Type?> ResolvePropertyTypeAsync(ContentSourceModel model, string property)
    {
        var propertyTypes = GetPropertyTypes();
        var key = new PropertyTypeKey(model.SourceType, property);
        if (propertyTypes.TryGetValue(key, out var type))
        {
            return type;
        }
        type = (await _typeIntrospector.ResolvePropertyTypeAsync(model.SourceKey, model.SourceType, property)).ClrType;
        if (type != null)
        {
            propertyTypes[key] = type;
        }

        return type;
    }

    private ConcurrentDictionary<PropertyTypeKey, Type?> GetPropertyTypes()
    {
        // The dictionary depends on the content cache root key as a master key, so evicting that
        // root key drops every cached type at once and the next call starts with an empty
        // dictionary.
        return _cache.ReadThrough(CacheKey, static () => new ConcurrentDictionary<PropertyTypeKey, Type?>(),
            _ => new CacheEvictionPolicy(Array.Empty<string>(), [_contentCacheKeyCreator.RootKeyName]));
    }
    private readonly record struct PropertyTypeKey(string ContentType, string Property);

    private const string CacheKey = "EP:GraphPropertyTypes";
}
