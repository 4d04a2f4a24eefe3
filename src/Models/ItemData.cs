/*
 * Base content model for items from the external index, combining the CMS IContent members with
 * required, read-only metadata: external id, name, last modification time and type name. The type
 * is not offered in edit mode.
 */
using EPiServer.Core;
using EPiServer.DataAnnotations;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Graph.Cms.ContentSources.Models;

#pragma warning disable CS0618 // Type or member is obsolete
[ContentType(AvailableInEditMode = false, GUID = "5cad98fd-e85a-46c7-a265-8054b279f4df")]
#pragma warning restore CS0618 // Type or member is obsolete
internal class ItemData : ContentData, IContent
{
    public virtual Guid ContentGuid { get; set; }

    /// <summary>
    /// Links start as empty references, never null, until a caller sets them.
    /// </summary>
    public virtual ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public virtual bool IsDeleted { get; set; }

    public virtual ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;

    //graph metadata fields
    [Editable(false)]
    public required string Id { get; set; }

    [Editable(false)]
    public required string Name { get; set; }

    [Editable(false)]
    public required DateTimeOffset LastModified { get; set; }

    [Editable(false)]
    public required string Type { get; set; }
}
