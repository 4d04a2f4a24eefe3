/*
 * Maps the external ids of a source whose keys are not GUIDs to CMS identities through the host's
 * stored identity mappings: one mapped identity per source key and external id, created on request.
 * Look-ups by content link and by GUID read those mappings back.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentSources.Helpers;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal class MappedIdentityGraphIdMapper(IdentityMappingService identityMappingService) : IGraphIdMapper
{
    public GraphIdMapping? Resolve(ContentReference contentLink)
    {
        return ToMapping(identityMappingService.Get(contentLink));
    }

    public IEnumerable<GraphIdMapping> Resolve(string sourceKey, IEnumerable<string> externalIdentifiers, bool createIfMissing)
    {
        return externalIdentifiers
            .Select(externalId => ToMapping(identityMappingService.Get(sourceKey, externalId, createIfMissing)))
            .OfType<GraphIdMapping>()
            .ToList();
    }

    public Task<GraphIdMapping?> ResolveAsync(Guid contentGuid, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(ToMapping(identityMappingService.Get(contentGuid)));
    }

    public IList<GuidExternalIdMapping> ResolveExternalIds(string contentSourceKey, IEnumerable<Guid> contentGuids)
    {
        // Only the identities of the named source answer, as for the GUID-based mapper.
        return contentGuids
            .Select(identityMappingService.Get)
            .Where(identity => identity is not null && identity.ProviderName.Equals(contentSourceKey, StringComparison.OrdinalIgnoreCase))
            .Select(identity => new GuidExternalIdMapping(identity!.ContentGuid, identity.GetGraphId()))
            .ToList();
    }

    private static GraphIdMapping? ToMapping(MappedIdentity? identity)
    {
        return identity is null ? null : new GraphIdMapping(identity.ContentGuid, identity.ContentLink, identity.GetGraphId());
    }
}
