using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

/// <summary>
/// Defines a mechanism for constructing and populating Dalnonix CMS content
/// instances from data returned by Dalnonix Graph.
/// </summary>
/// <remarks>
/// <para>
/// An <see cref="IGraphContentBuilder"/> is responsible for translating the
/// semi-structured JSON response produced by Dalnonix Graph queries into
/// strongly typed Dalnonix CMS <see cref="IContent"/> objects.
/// </para>
/// <para>
/// When <see cref="ContentSourceModel"/> provides instance information
/// (is produced by an external source), 
/// instances are constructed via 
/// <see cref="EPiServer.DataAbstraction.ContentType.CreateInstance()"/>
/// and populated with metadata and property values based on the resolved
/// content type and property definitions.
/// </para>
/// <para>
/// When this model doesn't provide instances,  content is constructed
/// via <see cref="IContentTypeRepository.Load(Type)"/> using the model
/// type implied by the graph response.
/// </para>
/// <para>
/// Content graph results may be returned in one of two shapes:
/// <list type="number">
/// <item>
///   <description>
///     A JSON object containing an <c>items</c> array (commonly produced by
///     top-level or standard content queries).
///   </description>
/// </item>
/// <item>
///   <description>
///     A JSON object containing a single <c>Item</c> property (commonly
///     produced by nested queries resolving a <see cref="ContentReference"/>).
///   </description>
/// </item>
/// </list>
/// </para>
/// <para>
/// Implementations are responsible for:
/// <list type="bullet">
/// <item><description>Resolving the appropriate <see cref="ContentType"/>.</description></item>
/// <item><description>Creating content instances via <see cref="IContentTypeRepository"/>.</description></item>
/// <item><description>Populating CMS metadata fields (name, language, status, dates, etc.).</description></item>
/// <item><description>Populating strongly typed properties according to their <see cref="PropertyDefinition"/>.</description></item>
/// </list>
/// </para>
/// </remarks>
public interface IGraphContentBuilder
{
    /// <summary>
    /// Builds content from a Graph JSON result.
    /// </summary>
    IList<IContent> BuildFromJson(
        ContentSourceModel contentSourceModel,
        JsonElement graphJsonResult,
        IList<ContentSourceModel>? contentSourceModels = null);

    /// <summary>
    /// Builds content from a Graph JSON result, preserving the original index in the <c>items</c> array.
    /// Entries that could not be built are excluded but their index is reserved by the caller.
    /// </summary>
    IList<(int Index, IContent Content)> BuildIndexedFromJson(
        ContentSourceModel contentSourceModel,
        JsonElement graphJsonResult,
        IList<ContentSourceModel>? contentSourceModels = null);
}
