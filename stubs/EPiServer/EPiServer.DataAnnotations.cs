/*
 * Stand-in for the CMS host, EPiServer.DataAnnotations: the content type model attribute. Add no
 * other ContentType and no Editable here (Models use System.ComponentModel.DataAnnotations).
 */
namespace EPiServer.DataAnnotations;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ContentTypeAttribute : Attribute
{
    public bool AvailableInEditMode { get; set; } = true;
    public string? GUID { get; set; }
}
