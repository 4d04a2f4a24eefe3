/*
 * Exposes the POST endpoint the content service calls on each change. It checks the shared key
 * header, then queues the already-bound payload without processing it, so the reply is sent before
 * any cache refresh runs. Replies are 401 for a missing or mismatched key, 429 when the channel
 * refuses the item, and 202 otherwise.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

[Route(WebhookPath)]
[Controller]
internal class GraphWebhookController : ControllerBase
{
    private readonly GraphWebhookChannel _webhookChannel;
    private readonly IOptions<GraphWebhookOptions> _webhookOptions;
    internal const string WebhookPath = "/_cms/webhooks/graph";
    /// <summary>
    /// Must stay the same text as the JSON property name in GraphWebhookApiHeader, which tells the
    /// service which header to carry the key in.
    /// </summary>
    internal const string HeaderName = "opti-webhook-api-key";

    /// <summary>
    /// Initializes a new instance of the <see cref="GraphWebhookController" /> class.
    /// </summary>
    /// <param name="webhookChannel">Channel where valid webhooks are queued into.</param>
    /// <param name="webhookOptions">Options containing appsettings values.</param>
    public GraphWebhookController(GraphWebhookChannel webhookChannel, IOptions<GraphWebhookOptions> webhookOptions)
    {
        _webhookChannel = webhookChannel;
        _webhookOptions = webhookOptions;
    }

    /// <summary>
    /// HTTP POST endpoint.
    /// </summary>
    /// <param name="apiKey">ApiKey received in the request. It is validated to prevent unrecognized apps calling it.</param>
    /// <param name="content">Payload from Graph webhook. It describes what changed.</param>
    /// <returns>HTTP status code signaling back to webhook sender. Accepted is sent if we process the request,
    /// Unauthorized if api key was wrong and TooManyRequests are we are unable to keep up (queue is full - Graph calls us a lot).</returns>
    [HttpPost]
    public IActionResult Post(
        [FromHeader(Name = HeaderName)] string apiKey,
        [ModelBinder(typeof(GraphWebhookModelBinder))] GraphWebhookData content
    )
    {
        // An empty or absent header is rejected before any comparison. The comparison is ordinal,
        // so a key that differs only in letter case is also rejected.
        if (string.IsNullOrEmpty(apiKey) || !string.Equals(apiKey, _webhookOptions.Value.WebhookApiKey, StringComparison.Ordinal))
        {
            return Unauthorized(new { Message = "Required token header was missing or wrong." });
        }

        // queue the data for invalidation, returning FALSE is a bad scenario so alert that
        if (!_webhookChannel.TryWrite(content))
        {
            // inform the caller that he shouldn't have called us at times
            return StatusCode(StatusCodes.Status429TooManyRequests);
        }

        // 202 only means the item was queued. Later processing failures are logged by the
        // dispatcher and never reach the caller.
        return Accepted();
    }
}
