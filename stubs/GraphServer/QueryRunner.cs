/*
 * Stands in for the Graph service's query engine. It parses a query with GraphQL-Parser and runs
 * each root field over the catalog: the field names a type, whose items are those of the type and
 * of every type deriving from it. Arguments where (full-text "_fulltext: { match }" with an
 * occurrence score, and field paths ending in "{ in: [..] }" or "{ eq: v }"), orderBy (keys in
 * order; "_ranking: RELEVANCE" or ASC/DESC per field path) and limit, with $variables from
 * the request. The "items" selection shapes each item; a missing field comes out as null and
 * fields selected twice are merged. Anything that cannot run throws QueryException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GraphQLParser;
using GraphQLParser.AST;
using Obj = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object?>>;

namespace GraphServer;

public sealed class QueryException(string message) : Exception(message);

/// <summary>
/// Argument values become null, string (scalars by their text), List&lt;object?&gt; or Obj (an
/// ordered list of name/value pairs, so a repeated key is kept).
/// </summary>
public sealed class QueryRunner(SourceCatalog catalog, GraphQLOperationDefinition operation, JsonElement? variables)
{
    private sealed record SortKey(string[]? Path, bool Descending);

    public static JsonObject Run(SourceCatalog catalog, string? query, JsonElement? variables, string? operationName)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new QueryException("The request has no query.");
        }

        var document = Parser.Parse(query);
        var operations = document.Definitions.OfType<GraphQLOperationDefinition>().ToList();
        var operation = string.IsNullOrEmpty(operationName)
            ? operations.Count == 1 ? operations[0] : throw new QueryException("The query must hold exactly one operation, or operationName must choose one.")
            : operations.FirstOrDefault(o => o.Name?.StringValue == operationName) ?? throw new QueryException($"Unknown operation '{operationName}'.");
        if (operation.Operation != OperationType.Query)
        {
            throw new QueryException($"Only queries are supported, not {operation.Operation.ToString().ToLowerInvariant()}.");
        }

        if (variables is { ValueKind: not (JsonValueKind.Object or JsonValueKind.Null) })
        {
            throw new QueryException("The variables must be a JSON object.");
        }

        var runner = new QueryRunner(catalog, operation, variables);
        var data = new JsonObject();
        foreach (var selection in operation.SelectionSet.Selections)
        {
            // Fragments are refused at the root, though GraphQL allows fragment spreads and inline
            // fragments in any selection set.
            var field = selection as GraphQLField ?? throw new QueryException("Fragments are not supported at the root of a query.");
            data[field.Name.StringValue] = runner.RunType(field);
        }

        return data;
    }

    private JsonObject RunType(GraphQLField field)
    {
        var type = field.Name.StringValue;
        if (!catalog.IsKnown(type))
        {
            throw new QueryException($"Unknown type '{type}'.");
        }

        Obj? where = null;
        var sortKeys = new List<SortKey>();
        var limit = int.MaxValue;
        foreach (var argument in field.Arguments?.Items ?? [])
        {
            var name = argument.Name.StringValue;
            var value = Value(argument.Value);
            switch (name)
            {
                case "where": where = value as Obj ?? (value is null ? null : throw new QueryException("Argument 'where' must be an object.")); break;
                case "orderBy": AddSortKeys(value, [], sortKeys); break;
                case "limit": limit = Count(name, value) ?? int.MaxValue; break;
                default: throw new QueryException($"Unknown argument '{name}' on type '{type}'.");
            }
        }

        var rows = catalog.Rows.Where(r => catalog.IsA(r.Type, type))
            .Select(r => (Row: r, Score: Score(r.Item, where)))
            .Where(r => r.Score is not null)
            .Select(r => (r.Row, Score: r.Score!.Value))
            .ToList();
        var ordered = rows.Order(Comparer<(Row Row, int Score)>.Create((a, b) => Compare(a, b, sortKeys))).ToList();

        var result = new JsonObject();
        foreach (var (key, fields) in Group([field.SelectionSet ?? throw new QueryException($"Type '{type}' needs a selection such as 'items {{ _id }}'.")]))
        {
            var name = fields[0].Name.StringValue;
            result[key] = name switch
            {
                "items" => new JsonArray(ordered.Take(limit)
                    .Select(r => Shape(r.Row.Item, SubSelections(fields) ?? throw new QueryException("'items' needs a selection of fields.")))
                    .ToArray()),
                _ => throw new QueryException($"Field '{name}' is not available on type '{type}'; select 'items'."),
            };
        }

        return result;
    }

    /// <summary>Null when the item fails the filter, else its full-text score (0 without one).</summary>
    private static int? Score(JsonElement item, Obj? where)
    {
        var score = 0;
        foreach (var (key, value) in where ?? [])
        {
            if (key == "_fulltext")
            {
                var match = value is Obj f && f.Count > 0 && f.All(p => p.Key == "match" && p.Value is string)
                    ? (string)f[^1].Value!
                    : throw new QueryException("'_fulltext' takes { match: \"text\" }.");
                var terms = match.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (terms.Length > 0 && (score = Occurrences(item, terms)) == 0)
                {
                    return null;
                }
            }
            else if (!Test(item, [new(key, value)]))
            {
                return null;
            }
        }

        return score;
    }

    private static int Occurrences(JsonElement element, string[] terms) => element.ValueKind switch
    {
        JsonValueKind.String => terms.Sum(t => Occurrences(element.GetString()!, t)),
        JsonValueKind.Object => element.EnumerateObject().Sum(p => Occurrences(p.Value, terms)),
        JsonValueKind.Array => element.EnumerateArray().Sum(e => Occurrences(e, terms)),
        _ => 0,
    };

    private static int Occurrences(string text, string term)
    {
        var count = 0;
        for (var i = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(term, i + term.Length, StringComparison.OrdinalIgnoreCase))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// All conditions must hold. "eq" and "in" compare the element; other keys walk into that
    /// member. A list matches when any of its elements matches all the conditions.
    /// </summary>
    private static bool Test(JsonElement element, Obj conditions) => element.ValueKind == JsonValueKind.Array
        ? element.EnumerateArray().Any(e => Test(e, conditions))
        : conditions.All(c => c.Key switch
        {
            "eq" => Equal(element, c.Value),
            "in" => c.Value is List<object?> list ? list.Any(v => Equal(element, v)) : throw new QueryException("'in' takes a list."),
            _ => (c.Value as Obj ?? throw new QueryException($"Filter on '{c.Key}' must be an object such as {{ eq: value }} or {{ in: [values] }}.")) is var inner
                && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(c.Key, out var child) && Test(child, inner),
        });

    private static bool Equal(JsonElement element, object? value) => value switch
    {
        null => element.ValueKind == JsonValueKind.Null,
        string text => Text(element) == text,
        _ => throw new QueryException("Filter values must be scalars."),
    };

    private static string? Text(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null,
    };

    private static void AddSortKeys(object? value, string[] path, List<SortKey> keys)
    {
        switch (value)
        {
            case Obj fields:
                foreach (var (key, direction) in fields)
                {
                    if (direction is not string text)
                    {
                        AddSortKeys(direction, [.. path, key], keys);
                    }
                    else if (key == "_ranking")
                    {
                        keys.Add(text == "RELEVANCE" ? new SortKey(null, true) : throw new QueryException($"Unknown ranking '{text}'; use RELEVANCE."));
                    }
                    else
                    {
                        keys.Add(new SortKey([.. path, key], text switch
                        {
                            "ASC" => false,
                            "DESC" => true,
                            _ => throw new QueryException($"Sort direction of '{key}' must be ASC or DESC."),
                        }));
                    }
                }

                break;
            case null:
                break;
            default:
                throw new QueryException("Argument 'orderBy' must be an object.");
        }
    }

    /// <summary>Keys apply in order; a missing value sorts last whatever the direction.</summary>
    private static int Compare((Row Row, int Score) a, (Row Row, int Score) b, List<SortKey> keys)
    {
        foreach (var key in keys)
        {
            var (x, y) = key.Path is null ? (default, default) : (Get(a.Row.Item, key.Path, 0), Get(b.Row.Item, key.Path, 0));
            var result = key.Path is null ? a.Score.CompareTo(b.Score)
                : x is null || y is null ? 0
                : x.Value.ValueKind == JsonValueKind.Number && y.Value.ValueKind == JsonValueKind.Number ? x.Value.GetDouble().CompareTo(y.Value.GetDouble())
                : string.Compare(Text(x.Value) ?? x.Value.GetRawText(), Text(y.Value) ?? y.Value.GetRawText(), StringComparison.OrdinalIgnoreCase);
            if (key.Path is not null && (x is null) != (y is null))
            {
                return x is null ? 1 : -1;
            }

            if (result != 0)
            {
                return key.Descending ? -result : result;
            }
        }

        return 0;
    }

    /// <summary>The value at path; through a list, the first element that has one.</summary>
    private static JsonElement? Get(JsonElement element, string[] path, int index) => element.ValueKind switch
    {
        JsonValueKind.Array => element.EnumerateArray().Select(e => Get(e, path, index)).FirstOrDefault(e => e is not null),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ when index == path.Length => element,
        JsonValueKind.Object when element.TryGetProperty(path[index], out var child) => Get(child, path, index + 1),
        _ => null,
    };

    private static JsonNode? Shape(JsonElement? value, List<GraphQLSelectionSet> selections)
    {
        if (value is not { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } element)
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            return new JsonArray(element.EnumerateArray().Select(e => Shape(e, selections)).ToArray());
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return JsonSerializer.SerializeToNode(element);
        }

        var result = new JsonObject();
        foreach (var (key, fields) in Group(selections))
        {
            var name = fields[0].Name.StringValue;
            // Any field name is accepted, and one the item lacks gives null, while a GraphQL
            // server rejects a field that its schema does not define.
            var child = element.TryGetProperty(name, out var found) ? found : (JsonElement?)null;
            result[key] = SubSelections(fields) is { } sub ? Shape(child, sub)
                : child is { ValueKind: not JsonValueKind.Null } leaf ? JsonSerializer.SerializeToNode(leaf) : null;
        }

        return result;
    }

    private static List<GraphQLSelectionSet>? SubSelections(List<GraphQLField> fields)
        => fields.Where(f => f.SelectionSet is not null).Select(f => f.SelectionSet!).ToList() is { Count: > 0 } list ? list : null;

    /// <summary>Fields by name in first-seen order; a field selected twice is one group.</summary>
    private static List<(string Key, List<GraphQLField> Fields)> Group(IEnumerable<GraphQLSelectionSet> sets)
    {
        var groups = new List<(string Key, List<GraphQLField> Fields)>();
        // Directives such as @skip and @include are never read, so every selected field is
        // returned, unlike GraphQL, which drops the fields they exclude.
        foreach (var selection in sets.SelectMany(s => s.Selections))
        {
            // Fragments inside a selection are refused here too, unlike GraphQL.
            var field = selection as GraphQLField ?? throw new QueryException("Fragments are not supported.");
            // The response key is the field name and any alias is ignored: "id: _id" comes back
            // under "_id", and two aliased copies of one field merge into one key, unlike GraphQL,
            // which keys each field by its alias.
            var key = field.Name.StringValue;
            var index = groups.FindIndex(g => g.Key == key);
            if (index < 0)
            {
                groups.Add((key, [field]));
            }
            else
            {
                groups[index].Fields.Add(field);
            }
        }

        return groups;
    }

    private object? Value(GraphQLValue value) => value switch
    {
        GraphQLVariable variable => Variable(variable.Name.StringValue),
        GraphQLStringValue s => (string)s.Value,
        GraphQLIntValue i => (string)i.Value,
        GraphQLFloatValue f => (string)f.Value,
        GraphQLBooleanValue b => b.BoolValue ? "true" : "false",
        GraphQLEnumValue e => e.Name.StringValue,
        GraphQLNullValue => null,
        GraphQLListValue list => (list.Values ?? []).Select(Value).ToList(),
        GraphQLObjectValue obj => (obj.Fields ?? []).Select(f => new KeyValuePair<string, object?>(f.Name.StringValue, Value(f.Value))).ToList(),
        _ => throw new QueryException($"Unsupported value kind {value.Kind}."),
    };

    private object? Variable(string name)
    {
        // Only the declaration's presence is checked, not its type, so a given value is not
        // coerced to the declared type as GraphQL requires.
        _ = operation.Variables?.Items.FirstOrDefault(v => v.Variable.Name.StringValue == name)
            ?? throw new QueryException($"Variable '${name}' is not declared.");
        // A declared variable left out of the request becomes null, and the declaration's default
        // value is not applied, unlike GraphQL, which uses that default.
        return variables is { ValueKind: JsonValueKind.Object } given && given.TryGetProperty(name, out var json) ? FromJson(json) : null;
    }

    private static object? FromJson(JsonElement json) => json.ValueKind switch
    {
        JsonValueKind.Array => json.EnumerateArray().Select(FromJson).ToList(),
        JsonValueKind.Object => json.EnumerateObject().Select(p => new KeyValuePair<string, object?>(p.Name, FromJson(p.Value))).ToList(),
        _ => Text(json),
    };

    private static int? Count(string name, object? value) => value is null ? null
        : value is string text && int.TryParse(text, out var count) && count >= 0 ? count
        : throw new QueryException($"Argument '{name}' must be a non-negative integer.");
}
