/*
 * Stands in for the Graph client's query builder. ForType starts a query over one type; the chain
 * adds selected fields, a full-text filter, "field in $variable" filters, sort keys and a limit, and
 * GetQuery writes the GraphQL text, for example:
 * query($ids: [String]) { Article(where: { _fulltext: { match: "red car" }, _itemMetadata: { key: { in: $ids } } },
 *   orderBy: { _ranking: RELEVANCE, title: ASC }, limit: 10) { items { _id title _itemMetadata { key } } } }
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Dalnonix.Graph.Cms.Querying;

public enum Ranking
{
    Relevance,
}

public record GraphQuery(string Query);

public class GraphQueryBuilder
{
    public BaseTypeQueryBuilder ForType(string typeName) => new(typeName);
}

public partial class BaseTypeQueryBuilder
{
    private readonly string _type;
    private readonly List<string> _fields = [];
    private readonly List<(string[] Path, string Value)> _where = [];
    private readonly List<(string[] Path, string Value)> _orderBy = [];
    private readonly Dictionary<string, string> _variables = [];
    private string? _search;
    private int? _limit;

    public BaseTypeQueryBuilder(string typeName) => _type = CheckName(typeName);

    /// <summary>Raw selection text is kept; a plain dotted path "a.b" becomes "a { b }".</summary>
    public BaseTypeQueryBuilder Field(string field)
    {
        var text = field?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return this;
        }

        if (text.Contains('.') && text.IndexOfAny([' ', '{', '}']) < 0)
        {
            var parts = Path(text);
            text = string.Join(" { ", parts) + string.Concat(Enumerable.Repeat(" }", parts.Length - 1));
        }

        if (!_fields.Contains(text))
        {
            _fields.Add(text);
        }

        return this;
    }

    public BaseTypeQueryBuilder Fields(params string[] fields)
    {
        foreach (var field in fields)
        {
            Field(field);
        }

        return this;
    }

    /// <summary>Full-text filter; the last call wins and blank text removes it.</summary>
    public BaseTypeQueryBuilder Search(string text)
    {
        _search = string.IsNullOrWhiteSpace(text) ? null : text;
        return this;
    }

    /// <summary>Keeps items whose value at fieldPath is one of the values of $variableName: [elementType].</summary>
    public BaseTypeQueryBuilder WhereIn(string fieldPath, string variableName, string elementType)
    {
        var name = CheckName(variableName.TrimStart('$'));
        ArgumentException.ThrowIfNullOrWhiteSpace(elementType);
        _variables.TryAdd(name, $"[{elementType.Trim()}]");
        _where.Add(([.. Path(fieldPath), "in"], "$" + name));
        return this;
    }

    public BaseTypeQueryBuilder OrderBy(Ranking ranking)
    {
        _orderBy.Add((["_ranking"], ranking switch
        {
            Ranking.Relevance => "RELEVANCE",
            _ => throw new ArgumentOutOfRangeException(nameof(ranking)),
        }));
        return this;
    }

    public BaseTypeQueryBuilder OrderBy(string field)
    {
        _orderBy.Add((Path(field), "ASC"));
        return this;
    }

    public BaseTypeQueryBuilder Limit(int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        _limit = limit;
        return this;
    }

    public GraphQuery GetQuery()
    {
        var arguments = new List<string>();
        var where = _search is null ? _where : [(["_fulltext", "match"], Quote(_search)), .. _where];
        if (where.Count > 0)
        {
            arguments.Add("where: " + Render(where, keepOrder: false));
        }

        if (_orderBy.Count > 0)
        {
            arguments.Add("orderBy: " + Render(_orderBy, keepOrder: true));
        }

        if (_limit is { } limit)
        {
            arguments.Add($"limit: {limit}");
        }

        var head = _variables.Count == 0 ? "query" : $"query({string.Join(", ", _variables.Select(v => $"${v.Key}: {v.Value}"))})";
        var args = arguments.Count == 0 ? string.Empty : $"({string.Join(", ", arguments)})";
        var fields = _fields.Count == 0 ? "_id" : string.Join(" ", _fields);
        return new GraphQuery($"{head} {{ {_type}{args} {{ items {{ {fields} }} }} }}");
    }

    /// <summary>
    /// Writes path/value pairs as one nested input object. Pairs that share a first segment share
    /// one object: anywhere for filters (keepOrder false), only when adjacent for sort keys, whose
    /// order matters.
    /// </summary>
    private static string Render(IEnumerable<(string[] Path, string Value)> entries, bool keepOrder)
    {
        var groups = new List<(string Key, List<(string[] Path, string Value)> Items)>();
        foreach (var entry in entries)
        {
            var index = entry.Path.Length == 1 ? -1
                : keepOrder ? (groups.Count > 0 && groups[^1].Key == entry.Path[0] && groups[^1].Items[0].Path.Length > 1 ? groups.Count - 1 : -1)
                : groups.FindIndex(g => g.Key == entry.Path[0] && g.Items[0].Path.Length > 1);
            if (index < 0)
            {
                groups.Add((entry.Path[0], [entry]));
            }
            else
            {
                groups[index].Items.Add(entry);
            }
        }

        return "{ " + string.Join(", ", groups.Select(g => g.Items[0].Path.Length == 1
            ? $"{g.Key}: {g.Items[0].Value}"
            : $"{g.Key}: {Render(g.Items.Select(i => (i.Path[1..], i.Value)), keepOrder)}")) + " }";
    }

    private static string[] Path(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return path.Trim().Split('.').Select(CheckName).ToArray();
    }

    private static string CheckName(string name) => NameRegex().IsMatch(name ?? string.Empty)
        ? name!
        : throw new ArgumentException($"'{name}' is not a GraphQL name.", nameof(name));

    private static string Quote(string text)
    {
        var builder = new StringBuilder("\"");
        foreach (var c in text)
        {
            builder.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\b' => "\\b",
                '\f' => "\\f",
                < ' ' => $"\\u{(int)c:X4}",
                _ => c.ToString(),
            });
        }

        return builder.Append('"').ToString();
    }

    [GeneratedRegex("^[_A-Za-z][_0-9A-Za-z]*$")]
    private static partial Regex NameRegex();
}
