/*
 * Image content model: an asset item with required pixel width and height, both read-only in the
 * editor and hidden from edit mode.
 */
using EPiServer.DataAnnotations;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Graph.Cms.ContentSources.Models;

#pragma warning disable CS0618 // Type or member is obsolete
[ContentType(AvailableInEditMode = false, GUID = "cd48f390-1ef6-4bca-8a59-35b479d1e70c")]
#pragma warning restore CS0618 // Type or member is obsolete
internal class ImageItemData : AssetItemData
{
    [Editable(false)]
    public required int Width { get; set; }

    [Editable(false)]
    public required int Height { get; set; }
}
