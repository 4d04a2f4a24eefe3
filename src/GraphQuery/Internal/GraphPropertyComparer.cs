/*
 * Orders properties so that plain fields come before reference fields, then by ordinal name, so
 * "Body" sorts before "body"; null properties count as plain and null names sort first.
 */
using System;
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal class GraphPropertyComparer : IComparer<GraphProperty>
{
    internal static IComparer<GraphProperty> DefaultComparer { get; } = new GraphPropertyComparer();

    public int Compare(GraphProperty? x, GraphProperty? y)
    {
        var xIsRef = x?.Ref is not null;
        var yIsRef = y?.Ref is not null;

        if (xIsRef && !yIsRef)
        {
            return 1;
        }

        if (!xIsRef && yIsRef)
        {
            return -1;
        }

        return string.Compare(x?.Name, y?.Name, StringComparison.Ordinal);
    }
}
