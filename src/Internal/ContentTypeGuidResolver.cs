/*
 * Maps a content type name to a stable GUID. The base item and metadata contracts get fixed
 * entries, and any other name gets a value derived from SHA-256, so the same name yields the same
 * GUID on every run.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static class ContentTypeGuidResolver
{
    /// <summary>
    /// Well-known fixed GUIDs for the base item and metadata content types.
    /// </summary>
    private static readonly Dictionary<string, Guid> WellKnownGuids = new(StringComparer.Ordinal)
    {
        ["globalcontract:_Item"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0001"),
        ["globalcontract:_AssetItem"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0002"),
        ["globalcontract:_ImageItem"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0003"),
        ["globalcontract:_ChangesetItem"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0004"),
        ["globalcontract:_Metadata"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0011"),
        ["globalcontract:_AssetMetadata"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0012"),
        ["globalcontract:_ImageMetadata"] = new Guid("5f7b0f2e-1a4c-4c9b-9e21-0a1b2c3d0013"),
        ["globalcontract:_ChangesetMetadata"] = new Guid("259b85ac-31cd-0bdb-327c-9d9e877362ca")
    };

    public static Guid ResolveGuid(string mappedTypeName)
    {
        ArgumentException.ThrowIfNullOrEmpty(mappedTypeName);

        // Lookup is case-sensitive; e.g. graph:Article is not in the table and is hashed, while
        // globalcontract:_Item returns its fixed entry.
        return WellKnownGuids.TryGetValue(mappedTypeName, out var guid)
            ? guid
            : CreateDeterministicGuid(mappedTypeName);
    }

    private static Guid CreateDeterministicGuid(string name)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
        // The first 16 of the 32 hash bytes fill the GUID unchanged, with no version bits set.
        return new Guid(hash[..16]);
    }
}
