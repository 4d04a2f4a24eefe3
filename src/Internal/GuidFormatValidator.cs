/*
 * Validates a content source's Id mapping and, for graph sources, its GUID key format. Validate
 * skips pre-validation and sources other than graph or globalcontract. It then resolves the Id
 * property's type through the introspector, blocking on the async call, and reports an unresolved
 * or complex type. ValidateKeyFormat queries one item from the source, infers KeyFormat from its
 * id when none is set, checks a set format against that id and may mark it upper case, so
 * validation also writes to the model. Because ValidateKeyFormat is an iterator, its query and
 * those writes happen only when the caller enumerates the returned errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using EPiServer.ContentSources;
using EPiServer.Validation;

using Dalnonix.Graph.Cms.ContentSources.GraphQuery;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;
using Dalnonix.Graph.Cms.Querying;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GuidFormatValidator : IContextValidate<ContentSourceModel, ContentSourceValidationContext>
{
    private readonly ITypeIntrospector _typeIntrospector;
    private readonly IContentSourceQuerier _contentSourceQuerier;
    /// <summary>
    /// Candidate formats in precedence order; ResolveGuidFormat takes the first one that accepts an
    /// id.
    /// </summary>
    private readonly List<GuidFormat> _supportedGuidFormats;

    public GuidFormatValidator(
        ITypeIntrospector typeIntrospector,
        IContentSourceQuerier contentSourceQuerier)
    {
        this._typeIntrospector = typeIntrospector;
        this._contentSourceQuerier = contentSourceQuerier;

        this._supportedGuidFormats =
        [
            GuidFormat.Digits,
            GuidFormat.DigitsWithHyphens,
            GuidFormat.DigitsWithHyphensAndBraces,
            GuidFormat.DigitsWithHyphensAndParentheses,
            GuidFormat.DigitsWithThreeHyphens,
        ];
    }

    public IEnumerable<ValidationError> Validate(ContentSourceModel instance, ContentSourceValidationContext context)
    {
        if (context.PreValidation)
        {
            // Pre-validation means we dont have all values available. Wait until post validation occurs.
            return Enumerable.Empty<ValidationError>();
        }

        // Only graph and global contract sources are validated
        if ("graph".Equals(instance.Type, StringComparison.OrdinalIgnoreCase) == false
            && "globalcontract".Equals(instance.Type, StringComparison.OrdinalIgnoreCase) == false)
        {
            return Enumerable.Empty<ValidationError>();
        }

        if (instance.PropertyMappings.TryGetValue("Id", out var idProperty) == false)
        {
            // we cant detect Id mapping, returning existing value from CMS without further validation
            return Enumerable.Empty<ValidationError>();
        }

        ResolvedType IdPropertyType;

        try
        {
            // Validation returns synchronously, so the async lookup is waited on here.
            IdPropertyType = _typeIntrospector.ResolvePropertyTypeAsync(instance.SourceKey, instance.SourceType, idProperty).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is ContentSourceNotFoundException or InvalidOperationException)
        {
            // The error is reported under the property named in the exception's Data "Name" entry
            // when present, else under PropertyMappings.Id; other exception types propagate.
            return
            [
                new ValidationError
                {
                    ErrorMessage = ex.Message,
                    PropertyName = ex.Data["Name"]?.ToString() ?? "PropertyMappings.Id",
                    Severity = ValidationErrorSeverity.Error
                }
            ];
        }

        if (IdPropertyType.GraphType == null)
        {
            return
            [
                new ValidationError
                {
                    ErrorMessage = $"Could not resolve property '{idProperty}' for type '{instance.SourceType}' in graph source '{instance.SourceKey}'.",
                    PropertyName = "PropertyMappings.Id",
                    Severity = ValidationErrorSeverity.Error
                }
            ];
        }

        // A resolved graph type with no CLR type is treated as complex and rejected.
        if (IdPropertyType.ClrType is null)
        {
            return
            [
                new ValidationError
                {
                    ErrorMessage = $"Property '{idProperty}' for type '{instance.SourceType}' in graph source '{instance.SourceKey}' resolves to a complex type which is not valid.",
                    PropertyName = "PropertyMappings.Id",
                    Severity = ValidationErrorSeverity.Error
                }
            ];
        }

        // Globalcontract sources end here with no key format check.
        if ("graph".Equals(instance.Type, StringComparison.OrdinalIgnoreCase))
        {
            return ValidateKeyFormat(instance, IdPropertyType.ClrType, idProperty);
        }

        return Enumerable.Empty<ValidationError>();
    }

    private IEnumerable<ValidationError> ValidateKeyFormat(ContentSourceModel instance, Type idType, string sourceIdProperty)
    {
        if (idType == typeof(string))
        {
            // Fetches only the id field of a single item, which is enough to sample the stored
            // format.
            var queryBuilder = new GraphQueryBuilder()
                .ForType(instance.SourceType)
                .Fields(sourceIdProperty)
                .Limit(1);

            var graphJsonResult = _contentSourceQuerier.QueryAsync(queryBuilder.GetQuery().Query).GetAwaiter().GetResult();
            var item = TryReadItem(instance, graphJsonResult);
            string? externalId = null;
            // When the source has no items, no object is read and externalId stays null.
            if (item.ValueKind == JsonValueKind.Object && item.TryGetNestedProperty(sourceIdProperty, out JsonElement idProperty))
            {
                externalId = idProperty.GetString();
                // Only fills an unset KeyFormat; an explicitly configured one is kept and checked
                // below.
                instance.KeyFormat ??= ResolveGuidFormat(externalId!);
            }

            // Null here means nothing was configured and no item could be sampled.
            if (instance.KeyFormat is null)
            {
                yield return new ValidationError
                {
                    ErrorMessage = $"'{nameof(ContentSourceModel.KeyFormat)}' is required when no data exists in content source.",
                    PropertyName = nameof(ContentSourceModel.KeyFormat),
                    Severity = ValidationErrorSeverity.Error
                };
            }
            else if (instance.KeyFormat != GuidFormat.Undefined && externalId != null)
            {
                // An inferred format passes this check by construction, while a configured one may
                // not.
                if (!instance.KeyFormat.IsValid(externalId))
                {
                    yield return new ValidationError
                    {
                        ErrorMessage = $"Specified '{nameof(ContentSourceModel.KeyFormat)}' does not match retrieved id '{externalId}'",
                        PropertyName = nameof(ContentSourceModel.KeyFormat),
                        Severity = ValidationErrorSeverity.Error
                    };
                }

                if (IsAllUpper(externalId))
                {
                    // This code only ever sets the flag and never clears it.
                    instance.KeyFormat = instance.KeyFormat with { IsUpperCase = true };
                }
            }
        }
        else if (instance.KeyFormat is not null && instance.KeyFormat != GuidFormat.Undefined)
        {
            // Non-string ids accept only a null or Undefined KeyFormat.
            yield return new ValidationError
            {
                ErrorMessage = $"{nameof(ContentSourceModel.KeyFormat)} is only valid to assign for string based identifiers.",
                PropertyName = nameof(ContentSourceModel.KeyFormat),
                Severity = ValidationErrorSeverity.Error
            };
        }
    }

    /// <summary>
    /// GetProperty throws KeyNotFoundException on a missing level, and an empty items array yields
    /// a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    private static JsonElement TryReadItem(ContentSourceModel instance, JsonElement graphJsonResult)
    {
        var root = graphJsonResult.GetProperty("data");
        root = root.GetProperty(instance.SourceType);
        root = root.GetProperty("items");

        return root.EnumerateArray().FirstOrDefault();
    }

    /// <summary>
    /// Returns Undefined when no supported format accepts the id.
    /// </summary>
    private GuidFormat ResolveGuidFormat(string id)
    {
        // keep order matter.
        foreach (var format in _supportedGuidFormats)
        {
            if (format.IsValid(id))
            {
                return format;
            }
        }

        return GuidFormat.Undefined;
    }

    /// <summary>
    /// Characters that are not letters pass, so a digits-and-hyphens id such as 1234-5678 counts as
    /// upper case, while an empty or null input does not.
    /// </summary>
    private static bool IsAllUpper(string input)
        => !string.IsNullOrEmpty(input)
        && input.All(c => !char.IsLetter(c) || char.IsUpper(c));
}
