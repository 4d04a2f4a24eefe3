/*
 * Content model for external asset items, adding file size, MIME type and URL to the base item
 * fields; all are required, read-only in the editor and hidden from edit mode.
 */
using EPiServer.DataAnnotations;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Graph.Cms.ContentSources.Models;

#pragma warning disable CS0618 // Type or member is obsolete
[ContentType(AvailableInEditMode = false, GUID = "a7416299-cde3-4840-bf68-1dccba0b794e")]
#pragma warning restore CS0618 // Type or member is obsolete
internal class AssetItemData : ItemData
{
    [Editable(false)]
    public required double FileSize { get; set; }

    [Editable(false)]
    public required string MimeType { get; set; }

    [Editable(false)]
    public required string Url { get; set; }
}
