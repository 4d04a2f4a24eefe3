/*
 * Models the notification body: a type object whose subject selects single-document or bulk
 * handling and whose action is passed on unchanged, and a raw data element whose layout depends on
 * that subject.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

/// <summary>
/// The empty-string defaults keep Subject and Action non-null when the body omits them, so the
/// dispatcher can lowercase Subject and log both without a null check.
/// </summary>
internal class GraphWebhookType
{
    /// <summary>
    /// Gets or sets format of the message (doc or bulk).
    /// </summary>
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets action of the message.
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;
}

internal class GraphWebhookData
{
    /// <summary>
    /// Gets or sets content received from the webhook. It depends on the type property.
    /// </summary>
    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }

    /// <summary>
    /// Gets or sets format of the message (doc or bulk).
    /// </summary>
    [JsonPropertyName("type")]
    public GraphWebhookType Type { get; set; } = new GraphWebhookType();
}
