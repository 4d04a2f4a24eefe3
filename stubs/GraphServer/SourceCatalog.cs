/*
 * Stands in for the Graph service's content store. Each data/ID.json file is one source with its
 * content types, property types and items; the folder is read again for every request, so an
 * edited file shows at once. The catalog answers which types exist and which types derive from a
 * type, directly or not, across all sources.
 */
using System.Text.Json;

namespace GraphServer;

public sealed record Source(string Id, JsonElement Root)
{
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement;

    /// <summary>The named object member of the source, or an empty object.</summary>
    public JsonElement Section(string name) => Root.ValueKind == JsonValueKind.Object && Root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
        ? value
        : Empty;
}

public sealed record Row(string Type, JsonElement Item);

public sealed class SourceCatalog
{
    private readonly Dictionary<string, HashSet<string>> _bases = new(StringComparer.Ordinal);

    private SourceCatalog(IReadOnlyList<Source> sources)
    {
        Sources = sources;
        foreach (var source in sources)
        {
            foreach (var type in source.Section("contentTypes").EnumerateObject())
            {
                var bases = Bases(type.Name);
                if (type.Value.ValueKind == JsonValueKind.Object && type.Value.TryGetProperty("contentType", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    bases.UnionWith(list.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.String).Select(b => b.GetString()!));
                }
            }

            foreach (var items in source.Section("items").EnumerateObject())
            {
                Bases(items.Name);
                Rows.AddRange(items.Value.ValueKind == JsonValueKind.Array ? items.Value.EnumerateArray().Select(i => new Row(items.Name, i)) : []);
            }
        }
    }

    public IReadOnlyList<Source> Sources { get; }

    /// <summary>Every item of every source, in file and item order.</summary>
    public List<Row> Rows { get; } = [];

    public static SourceCatalog Load(string folder)
    {
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal) : Enumerable.Empty<string>();
        return new SourceCatalog(files.Select(Read).ToList());
    }

    public bool IsKnown(string type) => _bases.ContainsKey(type);

    /// <summary>True when type is ancestor or lists it among its bases, directly or not.</summary>
    public bool IsA(string type, string ancestor)
    {
        var seen = new HashSet<string>();
        var pending = new Stack<string>([type]);
        while (pending.TryPop(out var current))
        {
            if (current == ancestor)
            {
                return true;
            }

            if (seen.Add(current) && _bases.TryGetValue(current, out var bases))
            {
                foreach (var b in bases)
                {
                    pending.Push(b);
                }
            }
        }

        return false;
    }

    public Source? Find(string id) => Sources.FirstOrDefault(s => s.Id == id);

    private HashSet<string> Bases(string type) => _bases.TryGetValue(type, out var set) ? set : _bases[type] = [];

    private static Source Read(string file)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = document.RootElement.Clone();
            var id = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()!
                : Path.GetFileNameWithoutExtension(file);
            return new Source(id, root);
        }
        catch (JsonException e)
        {
            throw new InvalidOperationException($"Data file '{Path.GetFileName(file)}' is not valid JSON: {e.Message}", e);
        }
    }
}
