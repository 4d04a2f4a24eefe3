/*
 * Content model for external changeset items, adding key, name, status and locale to the base item
 * fields. Unlike the asset fields these are optional and may stay null; all are read-only in the
 * editor.
 */
using EPiServer.DataAnnotations;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Graph.Cms.ContentSources.Models;

#pragma warning disable CS0618 // Type or member is obsolete
[ContentType(AvailableInEditMode = false, GUID = "3498f79f-cd8f-4ae6-9f79-90516f228cef")]
#pragma warning restore CS0618 // Type or member is obsolete
internal class ChangesetItemData : ItemData
{
    [Editable(false)]
    public string? ChangesetKey { get; set; }

    [Editable(false)]
    public string? ChangesetName { get; set; }

    [Editable(false)]
    public string? Status { get; set; }

    [Editable(false)]
    public string? Locale { get; set; }
}
