/*
 * Stand-in for the CMS host, EPiServer.Extensions.Internal: argument checks.
 */
namespace EPiServer.Extensions.Internal;

public static class ArgumentExceptionExtensions
{
    public static void ThrowIfPropertyIsNull(string? value, string? paramName, string? propertyName)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException($"The property '{propertyName ?? "value"}' must not be null or empty.", paramName);
    }
}
