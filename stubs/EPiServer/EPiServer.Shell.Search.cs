/*
 * Stand-in for the CMS host, EPiServer.Shell.Search: editor search providers, their query and result
 * types, and the registry that holds them.
 */
namespace EPiServer.Shell.Search;

public class Query
{
    public string? SearchQuery { get; set; }
    public int MaxResults { get; set; } = 10;
    public IEnumerable<string>? SearchRoots { get; set; }
}

public class SearchResult(string url, string? title)
{
    public string Url { get; } = url;
    public string? Title { get; } = title;
    public string? IconCssClass { get; set; }
    public IDictionary<string, string?> Metadata { get; } = new Dictionary<string, string?>();
}

public interface ISearchProvider
{
    string Area { get; }
    string Category { get; }
    IEnumerable<SearchResult> Search(Query query);
}

public class SearchProviderRegistry
{
    private readonly Lock _lock = new();
    private readonly List<ISearchProvider> _providers = [];

    public virtual void Register(ISearchProvider searchProvider)
    {
        lock (_lock) if (!_providers.Contains(searchProvider)) _providers.Add(searchProvider);
    }

    public virtual void Unregister(ISearchProvider searchProvider)
    {
        lock (_lock) _providers.Remove(searchProvider);
    }

    public virtual IEnumerable<ISearchProvider> List()
    {
        lock (_lock) return [.. _providers];
    }
}
