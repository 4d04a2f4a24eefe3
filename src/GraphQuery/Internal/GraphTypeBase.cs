/*
 * Parses schema type strings where a trailing "!" marks a required value and brackets mark a list,
 * so "[String!]!" is required, is a list and has element type "String".
 */
namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

internal abstract record GraphTypeBase(string Type)
{
    public bool IsRequired => Type.EndsWith('!');

    private string NullableType => IsRequired ? Type[..^1] : Type;

    /// <summary>
    /// The length check keeps "[]" from counting as a list.
    /// </summary>
    public bool IsList()
        => NullableType.Length > 2
        && NullableType.StartsWith('[')
        && NullableType.EndsWith(']');

    public string ExtractElementType()
    {
        if (!IsList())
        {
            return NullableType;
        }

        var elementType = NullableType.Substring(1, NullableType.Length - 2);

        return elementType.EndsWith('!')
            ? elementType[..^1]
            : elementType;
    }
}
