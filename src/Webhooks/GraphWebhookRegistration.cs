/*
 * Defines the JSON body sent to the content service to register this application's webhook. It
 * carries the callback URL and method, the header holding the shared API key, the topics to
 * subscribe to, and status filters. System.Text.Json writes each property under the exact name
 * given in its attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

/// <summary>
/// Graph API message body that describes url/endpoint with required
/// information for it to be part of the registration.
/// </summary>
internal class GraphWebhookRequest
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("method")]
    public string Method { get; set; } = "POST";

    [JsonPropertyName("headers")]
    public GraphWebhookApiHeader Headers { get; set; } = new GraphWebhookApiHeader();
}

/// <summary>
/// Graph API message body to describe headers for webhook registration.
/// </summary>
internal class GraphWebhookApiHeader
{
    /// <summary>
    /// This property name is the header the service will send. The controller reads the key from a
    /// header with the same name, so the two must change together.
    /// </summary>
    [JsonPropertyName("opti-webhook-api-key")]
    public string ApiKey { get; set; } = string.Empty;
}

/// <summary>
/// Graph API message body that tells what status filter we would want. Published only is most common.
/// </summary>
internal class GraphStatusIn
{
    /// <summary>
    /// By default a new filter matches only items whose status is Published.
    /// </summary>
    [JsonPropertyName("in")]
    public IEnumerable<string> In { get; set; } = ["Published"];
}

/// <summary>
/// Graph API message body that tells what state should match based on IN list.
/// </summary>
internal class GraphStatusFilter
{
    [JsonPropertyName("status")]
    public GraphStatusIn Status { get; set; } = new GraphStatusIn();
}

/// <summary>
/// Registration is the trigger we create in Graph API - once this registration is created,
/// Graph will validate endpoint if its reachible and then send updates there automatically.
/// </summary>
internal class GraphWebhookRegistration
{
    /// <summary>
    /// Gets or sets registration id, this allows for replacing the endpoint that Graph will send updates to.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("topics")]
    public IEnumerable<string> Topics { get; set; } = ["*.*"];

    /// <summary>
    /// Filters has no default, so it stays null unless set. Whether a null value is written out
    /// depends on the serializer options used.
    /// </summary>
    [JsonPropertyName("filters")]
    public IEnumerable<GraphStatusFilter> Filters { get; set; }

    [JsonPropertyName("request")]
    public GraphWebhookRequest Request { get; set; } = new GraphWebhookRequest();
}
