/*
 * Maps two nested configuration keys onto flat properties, including the API key that the
 * controller compares against the request header.
 */
using Microsoft.Extensions.Configuration;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal class GraphWebhookOptions
{
    [ConfigurationKeyName("Platform:DefaultHostname")]
    public string CmsHost { get; set; }

    [ConfigurationKeyName("Platform:Graph:Callback:ApiKey")]
    public string WebhookApiKey { get; set; }
}
