/*
 * Stand-in for the CMS host, EPiServer.ContentBindings: content bindings, the extender contract and
 * the impact analyzer of content type changes.
 */
using EPiServer.DataAbstraction;

namespace EPiServer.ContentBindings;

public class ContentBinding
{
    public Guid ContentGuid { get; init; }
}

public interface IContentBindingExtender
{
    string? ResolveExternalId(ContentBinding contentBinding);
}

public enum PropertyBindingInvalidationReason { MissingTargetProperty, TargetPropertyBecomesNonBlock }

public class ContentBindingDefinition(string key)
{
    public string Key { get; } = key;
}

public class InvalidatedPropertyBinding(ContentBindingDefinition contentBindingDefinition, string sourcePropertyPath, string targetPropertyPath, PropertyBindingInvalidationReason reason)
{
    public ContentBindingDefinition ContentBindingDefinition { get; } = contentBindingDefinition;
    public string SourcePropertyPath { get; } = sourcePropertyPath;
    public string TargetPropertyPath { get; } = targetPropertyPath;
    public PropertyBindingInvalidationReason Reason { get; } = reason;
}

public interface IContentBindingImpactAnalyzer
{
    Task<IReadOnlyList<InvalidatedPropertyBinding>> ListInvalidatedPropertyBindingsAsync(IEnumerable<ContentType> contentTypes, CancellationToken cancellationToken = default);
}

/// <summary>The stand-in holds no content bindings, so no change can break one: the list is empty.</summary>
public class ContentBindingImpactAnalyzer : IContentBindingImpactAnalyzer
{
    public Task<IReadOnlyList<InvalidatedPropertyBinding>> ListInvalidatedPropertyBindingsAsync(IEnumerable<ContentType> contentTypes, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<InvalidatedPropertyBinding>>([]);
}
