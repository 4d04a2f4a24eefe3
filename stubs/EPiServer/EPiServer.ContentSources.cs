/*
 * Stand-in for the CMS host, EPiServer.ContentSources: the content source model, GUID key formats,
 * source, provider, registry and repository contracts, validation context, events, and the
 * in-memory store behind the registry and the repository.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.ContentSources.Schemas;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Events;
using EPiServer.Validation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EPiServer.ContentSources;

public interface IContentSourceModel
{
    string SourceKey { get; }
}

public record ContentSourceModel : IContentSourceModel
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string SourceKey { get; set; } = "";
    public string SourceType { get; set; } = "";
    public string? DisplayName { get; set; }
    public GuidFormat? KeyFormat { get; set; }
    public ContentTypeBase ContentTypeBase { get; set; }
    public Guid? ContentTypeGuid { get; set; }
    public IDictionary<string, string> PropertyMappings { get; set; } = new Dictionary<string, string>();

    public string GenerateContentTypeName() => Type + ":" + SourceType;
}

public class ContentSource
{
    public string SourceKey { get; set; } = "";
    public string SourceType { get; set; } = "";
}

/// <summary>
/// How a source writes its GUID ids. Shapes are checked ignoring case; ToString(Guid) writes lower
/// case unless IsUpperCase. Undefined reads any form Guid.TryParse reads and writes "D".
/// </summary>
public sealed record GuidFormat
{
    private const string Hyphens = "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx";
    private readonly string _name;
    private readonly string? _pattern; // 'x' is one hex digit, any other character is literal

    private GuidFormat(string name, string? pattern) => (_name, _pattern) = (name, pattern);

    public static GuidFormat Undefined { get; } = new(nameof(Undefined), null);
    public static GuidFormat Digits { get; } = new(nameof(Digits), new string('x', 32));
    public static GuidFormat DigitsWithHyphens { get; } = new(nameof(DigitsWithHyphens), Hyphens);
    public static GuidFormat DigitsWithHyphensAndBraces { get; } = new(nameof(DigitsWithHyphensAndBraces), "{" + Hyphens + "}");
    public static GuidFormat DigitsWithHyphensAndParentheses { get; } = new(nameof(DigitsWithHyphensAndParentheses), "(" + Hyphens + ")");
    public static GuidFormat DigitsWithThreeHyphens { get; } = new(nameof(DigitsWithThreeHyphens), "xxxxxxxx-xxxx-xxxx-xxxxxxxxxxxxxxxx");
    public bool IsUpperCase { get; init; }

    public bool IsValid(string? value) => TryParse(value, out _);

    public bool TryParse(string? value, out Guid guid)
    {
        guid = Guid.Empty;
        if (value is null || _pattern is null)
            return value is not null && Guid.TryParse(value, out guid);
        if (value.Length != _pattern.Length
            || value.Where((c, i) => _pattern[i] == 'x' ? !char.IsAsciiHexDigit(c) : c != _pattern[i]).Any())
            return false;
        return Guid.TryParseExact(value.Where((_, i) => _pattern[i] == 'x').ToArray(), "N", out guid);
    }

    public string ToString(Guid guid)
    {
        var digits = guid.ToString("N");
        var next = 0;
        var text = _pattern is null ? guid.ToString("D") : string.Concat(_pattern.Select(c => c == 'x' ? digits[next++] : c));
        return IsUpperCase ? text.ToUpperInvariant() : text;
    }

    public override string ToString() => _name;
}

public class ContentSourceNotFoundException(string message) : Exception(message);

public class ListContentSourceModelOptions
{
    public static ListContentSourceModelOptions Default { get; } = new();
}

public class GetContentOptions
{
    public static GetContentOptions Default { get; } = new();
}

[Flags]
public enum SkipContentSourceValidation { No = 0, References = 1 }

public interface IContentSource
{
    string SearchArea { get; }
    Task<IEnumerable<IContent>> GetItemsAsync(IEnumerable<Guid> contentGuids, GetContentOptions getContentOptions, CancellationToken cancellationToken = default);
}

public interface IContentSourceProvider
{
    string SupportedType { get; }
    string Title { get; }
    string Description { get; }
    Task<IContentSource> InitializeAsync(ContentSourceModel contentSourceModel, CancellationToken cancellationToken = default);
    Task UninitializeAsync(IContentSource contentSource, CancellationToken cancellationToken = default);
    Task DeprovisionAsync(ContentSourceModel contentSourceModel, CancellationToken cancellationToken = default);
}

public interface IContentSourceUIProvider
{
    Task<IEnumerable<SourceSchemaReference>> ListSourcesAsync(CancellationToken cancellationToken = default);
    Task<SourceSchema> GetSourceSchemaAsync(string sourceId, CancellationToken cancellationToken = default);
    Task<ContentType> ResolveContentTypeAsync(ContentSourceModel contentSourceModel, SkipContentSourceValidation skipValidation, CancellationToken cancellationToken = default);
}

public class ContentSourceValidationContext(ContentSourceModel contentSourceModel, IEnumerable<ContentSourceModel> existingContentSources, bool preValidation)
{
    public ContentSourceModel ContentSourceModel { get; } = contentSourceModel;
    public IEnumerable<ContentSourceModel> ExistingContentSources { get; } = [.. existingContentSources];
    public bool PreValidation { get; } = preValidation;
}

public interface IContentSourceRegistry
{
    IEnumerable<ContentSourceModel> ListModel(ListContentSourceModelOptions options);
    IContentSourceModel? GetModel(string? key);
}

public interface IContentSourceModelRepository
{
    Task SaveAsync(ContentSourceModel contentSourceModel, SkipContentSourceValidation skipValidation, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
    Task<IEnumerable<ContentSourceModel>> ListAsync(CancellationToken cancellationToken = default);
    Task<ContentSourceModel?> GetAsync(string key, CancellationToken cancellationToken = default);
}

public class ContentSourceEvent(string key)
{
    public string Key { get; } = key;
}

public class ContentSourceDeletedEvent(string key) : ContentSourceEvent(key);

/// <summary>Keys ignore case. Providers, validators and subscribers depend on this store, so they are resolved when used.</summary>
public class ContentSourceModelStore(IServiceProvider serviceProvider, ILogger<ContentSourceModelStore> logger)
    : IContentSourceRegistry, IContentSourceModelRepository
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<ContentSourceModel> ListModel(ListContentSourceModelOptions options)
    {
        lock (_lock) return [.. _entries.Values.Select(e => e.Model)];
    }

    public IContentSourceModel? GetModel(string? key) => key is null ? null : Get(key);

    public Task<IEnumerable<ContentSourceModel>> ListAsync(CancellationToken cancellationToken = default) => Task.FromResult(ListModel(ListContentSourceModelOptions.Default));

    public Task<ContentSourceModel?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Get(key));

    /// <summary>
    /// Pre-validates; the provider of model.Type resolves the content type and the model takes its
    /// GUID; validates; stores; uninitializes the key's former source, initializes the new one and
    /// raises ContentSourceEvent. Errors throw ValidationException (first message; Data holds each
    /// error under its property name).
    /// </summary>
    public async Task SaveAsync(ContentSourceModel contentSourceModel, SkipContentSourceValidation skipValidation, CancellationToken cancellationToken = default)
    {
        var model = contentSourceModel;
        Validate(model, true);
        var provider = FindProvider(model.Type) ?? throw CreateValidationException(
            [new() { ErrorMessage = $"No content source provider supports the type '{model.Type}'.", PropertyName = nameof(model.Type) }]);
        if (provider is IContentSourceUIProvider uiProvider)
            model.ContentTypeGuid = (await uiProvider.ResolveContentTypeAsync(model, skipValidation, cancellationToken)).GUID;
        Validate(model, false);
        var entry = new Entry(model, provider);
        Entry? former;
        lock (_lock)
        {
            _entries.Remove(model.Key, out former);
            _entries[model.Key] = entry;
        }

        if (former?.Source is { } formerSource)
            await former.Provider.UninitializeAsync(formerSource, cancellationToken);
        entry.Source = await provider.InitializeAsync(model, cancellationToken);
        await RaiseAsync(new ContentSourceEvent(model.Key), cancellationToken);
    }

    /// <summary>Removes, deprovisions and uninitializes the source and raises ContentSourceDeletedEvent; an unknown key throws.</summary>
    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        Entry? entry;
        lock (_lock)
            if (!_entries.Remove(key, out entry))
                throw new ContentSourceNotFoundException($"There is no content source with the key '{key}'.");
        await entry.Provider.DeprovisionAsync(entry.Model, cancellationToken);
        if (entry.Source is not null)
            await entry.Provider.UninitializeAsync(entry.Source, cancellationToken);
        var deleted = new ContentSourceDeletedEvent(entry.Model.Key);
        await RaiseAsync<ContentSourceEvent>(deleted, cancellationToken);
        await RaiseAsync(deleted, cancellationToken);
    }

    private ContentSourceModel? Get(string key)
    {
        lock (_lock) return _entries.GetValueOrDefault(key)?.Model;
    }

    private IContentSourceProvider? FindProvider(string? type) => serviceProvider.GetServices<IContentSourceProvider>()
        .FirstOrDefault(p => string.Equals(p.SupportedType, type, StringComparison.OrdinalIgnoreCase));

    private void Validate(ContentSourceModel model, bool preValidation)
    {
        var context = new ContentSourceValidationContext(model, ListModel(ListContentSourceModelOptions.Default), preValidation);
        var errors = serviceProvider.GetService<IContextValidationService>()?.Validate(model, context).ToList() ?? [];
        if (errors.Count > 0)
            throw CreateValidationException(errors);
    }

    private static ValidationException CreateValidationException(List<ValidationError> errors)
    {
        var exception = new ValidationException(errors[0].ErrorMessage);
        foreach (var error in errors.Where(e => !string.IsNullOrEmpty(e.PropertyName)))
            exception.Data[error.PropertyName!] ??= error;
        return exception;
    }

    private async Task RaiseAsync<TEvent>(TEvent eventData, CancellationToken cancellationToken)
    {
        foreach (var subscriber in serviceProvider.GetServices<IEventSubscriber<TEvent>>())
        {
            try
            {
                await subscriber.HandleAsync(eventData, new EventContext(), cancellationToken);
            }
            catch (Exception e)
            {
                logger.SubscriberFailed(e, subscriber.GetType().Name, typeof(TEvent).Name);
            }
        }
    }

    private sealed record Entry(ContentSourceModel Model, IContentSourceProvider Provider)
    {
        public IContentSource? Source { get; set; }
    }
}

internal static partial class ContentSourceModelStoreLoggerExtensions
{
    [LoggerMessage(Level = LogLevel.Error, Message = "{Subscriber} failed to handle {Event}.")]
    public static partial void SubscriberFailed(this ILogger<ContentSourceModelStore> logger, Exception exception, string subscriber, string @event);
}
