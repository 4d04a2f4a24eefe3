/*
 * Stand-in for the CMS host, EPiServer.Framework.Cache: the in-memory object cache with cache key
 * and master key dependencies and sliding expiration.
 */
namespace EPiServer.Framework.Cache;

public class CacheEvictionPolicy(IEnumerable<string>? cacheKeys, IEnumerable<string>? masterKeys)
{
    public CacheEvictionPolicy(TimeSpan slidingExpiration, IEnumerable<string>? cacheKeys, IEnumerable<string>? masterKeys)
        : this(cacheKeys, masterKeys) => SlidingExpiration = slidingExpiration > TimeSpan.Zero
            ? slidingExpiration : throw new ArgumentOutOfRangeException(nameof(slidingExpiration));

    internal string[] CacheKeys { get; } = cacheKeys?.ToArray() ?? [];
    internal string[] MasterKeys { get; } = masterKeys?.ToArray() ?? [];
    internal TimeSpan? SlidingExpiration { get; }
}

public interface ISynchronizedObjectInstanceCache
{
    object? Get(string key);
    void Insert(string key, object? value, CacheEvictionPolicy evictionPolicy);
    void Remove(string key);
    T ReadThrough<T>(string key, Func<T> readValue, Func<T, CacheEvictionPolicy> evictionPolicy);
}

/// <summary>
/// Removing a key (an entry, or a master key that need not be one) evicts the entries whose cache
/// or master keys hold it, transitively. Cache keys name entries: one inserted while a cache key is
/// missing is not stored. Inserting over a key evicts the old entry and its dependants. Entries
/// with a sliding expiration go when not read within it.
/// </summary>
public class SynchronizedObjectInstanceCache : ISynchronizedObjectInstanceCache
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public object? Get(string key) => TryGet(key, out var value) ? value : null;

    public void Insert(string key, object? value, CacheEvictionPolicy evictionPolicy)
    {
        lock (_lock)
        {
            RemoveExpired();
            Evict(key);
            if (evictionPolicy.CacheKeys.All(_entries.ContainsKey))
                _entries[key] = new Entry(value, evictionPolicy) { LastRead = DateTime.UtcNow };
        }
    }

    public void Remove(string key)
    {
        lock (_lock) Evict(key);
    }

    public T ReadThrough<T>(string key, Func<T> readValue, Func<T, CacheEvictionPolicy> evictionPolicy)
    {
        if (TryGet(key, out var cached) && (cached is T || (cached is null && default(T) is null)))
            return (T)cached!;
        var value = readValue();
        Insert(key, value, evictionPolicy(value));
        return value;
    }

    private bool TryGet(string key, out object? value)
    {
        lock (_lock)
        {
            RemoveExpired();
            var found = _entries.TryGetValue(key, out var entry);
            entry?.LastRead = DateTime.UtcNow;
            value = entry?.Value;
            return found;
        }
    }

    private void RemoveExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var key in _entries.Where(e => now - e.Value.LastRead > e.Value.Policy.SlidingExpiration).Select(e => e.Key).ToList())
            Evict(key);
    }

    private void Evict(string key)
    {
        var pending = new Queue<string>([key]);
        var evicted = new HashSet<string>(StringComparer.Ordinal);
        while (pending.TryDequeue(out var next))
        {
            if (!evicted.Add(next))
                continue;
            _entries.Remove(next);
            foreach (var (dependant, entry) in _entries)
                if (entry.Policy.CacheKeys.Contains(next) || entry.Policy.MasterKeys.Contains(next))
                    pending.Enqueue(dependant);
        }
    }

    private sealed record Entry(object? Value, CacheEvictionPolicy Policy)
    {
        public DateTime LastRead { get; set; }
    }
}
