/*
 * Source-generated warning messages for the webhook subscriber: one for a missing host name or API
 * key setting, one for a host name that is not a bare host without scheme.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal static partial class GraphWebhookSubscriberExtensions
{
    [LoggerMessage(
        Message = "Could not setup graph webhook due to missing configuration value 'Platform__DefaultHostname' and/or 'Platform__Graph__Callback__ApiKey' .",
        Level = LogLevel.Warning)]
    public static partial void MissingSetting(this ILogger<GraphWebhookSubscriber> logger);

    [LoggerMessage(
        Message = "Configuration value 'Platform__DefaultHostname' contained an invalid value '{hostname}', expected format is hostname without scheme.",
        Level = LogLevel.Warning)]
    public static partial void InvalidHostName(this ILogger<GraphWebhookSubscriber> logger, string hostname);
}
