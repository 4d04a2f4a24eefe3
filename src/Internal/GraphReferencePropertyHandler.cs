/*
 * Turns a Graph property that carries a Ref into a content reference property definition on a
 * content type, limited to items of a content type that implements a global contract. The target
 * type is looked up by the property's element type and then by its Ref's element type, trying both
 * the mapped global contract name and a graph:-prefixed name. When nothing suitable is found, the
 * outcome depends on SkipContentSourceValidation.References. With the flag set, the property is
 * skipped or resolved through the Graph type metadata in the process context; without it, a
 * ValidationException naming the property is thrown.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Validation;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class GraphReferencePropertyHandler
{
    private readonly IPropertyDefinitionTypeRepository _propertyDefinitionTypeRepository;
    private readonly IContentTypeRepository _contentTypeRepository;

    public GraphReferencePropertyHandler(
        IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository,
        IContentTypeRepository contentTypeRepository)
    {
        _propertyDefinitionTypeRepository = propertyDefinitionTypeRepository;
        _contentTypeRepository = contentTypeRepository;
    }

    public bool TryHandleReferenceProperty(GraphProcessContext context, ContentType theContentType, GraphProperty property)
    {
        if (property.Ref is null)
        {
            return false;
        }

        var contentTypeReference = ResolveContentTypeReference(context, property);

        if (contentTypeReference is not null)
        {
            // Matching by name is case-insensitive, so an existing definition is reused and
            // updated in place instead of being duplicated.
            var propertyDefinition = theContentType.PropertyDefinitions
                .FirstOrDefault(p => p.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase));

            if (propertyDefinition is null)
            {
                propertyDefinition = new PropertyDefinition
                {
                    Name = property.Name,
                    DisplayEditUI = !property.Name.StartsWith('_'), // GUI filters out _argh
                };

                theContentType.PropertyDefinitions.Add(propertyDefinition);
            }

            ApplyReferenceSettings(propertyDefinition, property, contentTypeReference);
        }

        // return true even when contentTypeReference is null (or not resolved)
        // to skip unnecessary further processing
        return true;
    }

    private void ApplyReferenceSettings(PropertyDefinition propertyDefinition, GraphProperty property, ContentTypeReference contentTypeReference)
    {
        // Copies the property's exact casing onto a reused definition, so an existing "title"
        // becomes "Title".
        propertyDefinition.Name = property.Name;

        // Same for all types
        propertyDefinition.Kind = property.IsList() ? PropertyDefinitionKind.List : PropertyDefinitionKind.Value;
        // Both list and single properties use PropertyContentReference, and Kind alone tells them
        // apart, while ItemTypeReference limits which content can be referenced.
        propertyDefinition.Type = _propertyDefinitionTypeRepository.Load(typeof(PropertyContentReference));
        propertyDefinition.Required = property.IsRequired;
        propertyDefinition.ItemTypeReference = contentTypeReference;
    }

    private ContentTypeReference? ResolveContentTypeReference(GraphProcessContext context, GraphProperty property)
    {
        // Can be declared with dalnonix type or the original GraphQL type 
        var referencedContentType = GetReferencedContentType(property.ExtractElementType()) ?? GetReferencedContentType(property.Ref.ExtractElementType());
        // Neither name resolved to a content type, so the validation flag decides between falling
        // back to the Graph metadata and throwing.
        if (referencedContentType is null)
        {
            return HandleUnresolvedContentTypeReference(context, property);
        }

        // If the reference property target type does not implement neither global container or global block, exception is thrown during content sync
        // Graph properties is generated when accessing at runtime only
        if (!GraphTypeNameMapper.IsGlobalContract(referencedContentType))
        {
            // With References skipping set, a target that is not a global contract gives null, and
            // the caller leaves the property untouched while still reporting it as handled.
            if (context.SkipContentSourceValidation.HasFlag(SkipContentSourceValidation.References))
            {
                return null;
            }

            throw BuildValidationException(property, $"{FormatErrorMessage(context.ContentSourceModel)} has a reference property '{property.Name}' with type '{property.Type}' that references a content type '{referencedContentType.Name}' that does not implement global contract.");
        }

        return referencedContentType.ToReference();
    }

    private ContentType? GetReferencedContentType(string refType)
    {
        // Empty or whitespace names resolve to nothing instead of being passed to the repository.
        if (string.IsNullOrWhiteSpace(refType))
        {
            return null;
        }

        // Graph constants are stored under their global contract name (graph:_Item => globalcontract:_Item)
        var mappedName = GraphTypeNameMapper.MapToGlobalContractTypeName(refType);
        var contentType = _contentTypeRepository.Load(mappedName);
        // Retries with the graph: prefix for names that lack it. For example, "DateItem" first
        // loads "DateItem" and then "graph:DateItem", while "_Item" maps to "globalcontract:_Item"
        // on both tries.
        if (contentType is null && !refType.StartsWith("graph:", StringComparison.OrdinalIgnoreCase))
        {
            // Original name instead of Dalnonix name
            contentType = _contentTypeRepository.Load(GraphTypeNameMapper.MapToGlobalContractTypeName("graph:" + refType));
        }

        return contentType;
    }

    private ContentTypeReference? HandleUnresolvedContentTypeReference(GraphProcessContext context, GraphProperty property)
    {
        if (context.SkipContentSourceValidation.HasFlag(SkipContentSourceValidation.References))
        {
            // Graph property types are matched by exact, case-sensitive name, first on the
            // property's element type and then on its Ref's element type.
            var graphContentType = context.GraphPropertyTypes.FirstOrDefault(gpt => gpt.Name == property.ExtractElementType())
                ?? context.GraphPropertyTypes.FirstOrDefault(gpt => gpt.Name == property.Ref.ExtractElementType());

            if (graphContentType is not null)
            {
                // A fresh visited set is used for each property, so a cycle in the Graph type
                // metadata cannot recurse forever.
                var visitedType = new HashSet<string>();
                return ResolveContentTypeReferenceFromGraphContentType(context, graphContentType.Name, visitedType);
            }

            return null;
        }

        throw BuildValidationException(property, $"{FormatErrorMessage(context.ContentSourceModel)} has a reference property '{property.Name}' with type '{property.Type}' that cannot be resolved to a content type reference. If you want to skip this validation, call the method with 'SkipContentSourceValidation.References'.");
    }

    private ContentTypeReference? ResolveContentTypeReferenceFromGraphContentType(GraphProcessContext context, string contentTypeName, HashSet<string> visitedType)
    {
        // A name already visited ends this branch with null. For example, when A lists B and B
        // lists A, the second visit to A stops the walk.
        if (!visitedType.Add(contentTypeName))
        {
            return null;
        }

        var optiContentType = GetReferencedContentType(contentTypeName);
        // A name that loads to a global contract content type ends the search at once.
        if (optiContentType is not null && GraphTypeNameMapper.IsGlobalContract(optiContentType))
        {
            return optiContentType.ToReference();
        }

        // Nested contentType property
        var innerContentType = context.GraphContentTypes.FirstOrDefault(gct => gct.Name == contentTypeName);
        if (innerContentType is null)
        {
            return null;
        }

        // Walks depth-first over the listed inner type names, and the first one that leads to a
        // global contract wins, in list order.
        foreach (var innerContentTypeName in innerContentType.ContentType)
        {
            var innerContentTypeReference = ResolveContentTypeReferenceFromGraphContentType(context, innerContentTypeName, visitedType);
            if (innerContentTypeReference is not null)
            {
                return innerContentTypeReference;
            }
        }

        return null;
    }

    private static ValidationException BuildValidationException(GraphProperty property, string message)
    {
        // The message is stored both on the exception and in Data, under the property name, as a
        // ValidationError.
        return new ValidationException(message)
        {
            Data = { [property.Name] = new ValidationError { ErrorMessage = message } }
        };
    }

    private static string FormatErrorMessage(ContentSourceModel contentSourceModel)
    {
        // Identifies the source by its type, source key and source type in every error message.
        return $"The content source '{contentSourceModel.Type}' with source key '{contentSourceModel.SourceKey}' and source type '{contentSourceModel.SourceType}'";
    }
}
