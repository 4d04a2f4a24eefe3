/*
 * Validates that a graph or globalcontract content source does not take the content type of
 * another source: after pre-validation, it reports another source (another Key) with the same
 * content type GUID, and another source that generates the same content type name, ignoring case.
 */
using EPiServer.ContentSources;
using EPiServer.Validation;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GuidNameValidator : IContextValidate<ContentSourceModel, ContentSourceValidationContext>
{
    public IEnumerable<ValidationError> Validate(ContentSourceModel instance, ContentSourceValidationContext context)
    {
        if (context.PreValidation)
        {
            // The content type is not resolved yet during pre-validation.
            return [];
        }

        if (!"graph".Equals(instance.Type, StringComparison.OrdinalIgnoreCase)
            && !"globalcontract".Equals(instance.Type, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var otherSources = context.ExistingContentSources
            .Where(s => !s.Key.Equals(instance.Key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var errors = new List<ValidationError>();

        var sameGuid = instance.ContentTypeGuid is null ? null : otherSources.FirstOrDefault(s => s.ContentTypeGuid == instance.ContentTypeGuid);
        if (sameGuid is not null)
        {
            errors.Add(new ValidationError
            {
                ErrorMessage = $"The content type '{instance.ContentTypeGuid}' is already used by the content source '{sameGuid.Key}'.",
                PropertyName = nameof(ContentSourceModel.ContentTypeGuid),
                Severity = ValidationErrorSeverity.Error
            });
        }

        var contentTypeName = instance.GenerateContentTypeName();
        var sameName = otherSources.FirstOrDefault(s => s.GenerateContentTypeName().Equals(contentTypeName, StringComparison.OrdinalIgnoreCase));
        if (sameName is not null)
        {
            errors.Add(new ValidationError
            {
                ErrorMessage = $"The content type name '{contentTypeName}' is already used by the content source '{sameName.Key}'.",
                PropertyName = nameof(ContentSourceModel.SourceType),
                Severity = ValidationErrorSeverity.Error
            });
        }

        return errors;
    }
}
