/*
 * Helpers that decide whether a CMS content type belongs to the global contracts, meaning a
 * contract type whose Source equals globalcontract, compared without case. Contract types are
 * looked up by GUID through the repository the caller passes in.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Extension methods for working with ContentType in the context of Dalnonix Graph content sources
/// </summary>
internal static class ContentTypeExtensions
{
    /// <summary>
    /// Determines if a ContentType inherits directly or indirectly from a global contract.
    /// </summary>
    internal static bool ImplementsGlobalContract(this ContentType contentType, IContentTypeRepository contentTypeRepository)
    {
        if (contentType == null)
        {
            return false;
        }

        // Check if the content type itself is a global contract
        if (contentType.IsContract && contentType.Source != null && contentType.Source.Equals("globalcontract", StringComparison.OrdinalIgnoreCase))
        {
            // A global contract counts as implementing itself.
            return true;
        }

        // Check if any of the content type's contracts implement global contracts
        if (contentType.Contracts == null || !contentType.Contracts.Any())
        {
            // Only contract lists are searched, so a non-contract type without any cannot match.
            return false;
        }

        // Each directly listed contract is loaded by GUID; contracts of those contracts are not
        // followed. A reference whose type no longer loads counts as no match.
        return contentType.Contracts.Any(contentTypeRef => IsGlobalContractReference(contentTypeRef, contentTypeRepository));
    }

    /// <summary>
    /// Determines if a ContentTypeReference is a direct reference to a global contract.
    /// </summary>
    internal static bool IsGlobalContractReference(ContentTypeReference contentTypeRef, IContentTypeRepository contentTypeRepository)
    {
        // Get the content type from the reference GUID
        var contractType = contentTypeRepository.Load(contentTypeRef.GUID);

        // Check if it's a global contract
        return contractType != null &&
               contractType.IsContract &&
               string.Equals(contractType.Source, "globalcontract", StringComparison.OrdinalIgnoreCase);
    }
}
