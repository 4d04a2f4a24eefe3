/*
 * Runs as a hosted background loop that takes one notification at a time from the webhook channel,
 * turns it into a list of item changes, and hands that list to every registered processor in turn.
 * A doc subject yields one change from data.docId, a bulk subject yields one change per entry of
 * data.items, and any other subject yields nothing. An empty result skips the processors.
 * Malformed payloads and processor failures are logged and the loop moves on; only the host's
 * cancellation ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal static partial class GraphWebhookDispatcherExtensions
{
    [LoggerMessage(
        Message = "Skipped processing event with unexpected subject '{subject}' with action '{action}'.",
        Level = LogLevel.Warning
    )]
    public static partial void UnexpectedSubject(
        this ILogger<GraphWebhookDispatcher> logger,
        string subject,
        string action
    );

    [LoggerMessage(
        Message = "Skipped processing event since it did not have expected property '{property}', value was '{data}'.",
        Level = LogLevel.Warning
    )]
    public static partial void MissingExpectedProperty(
        this ILogger<GraphWebhookDispatcher> logger,
        string property,
        string data
    );

    [LoggerMessage(
        Message = "Failed to process graph webhook, payload '{data}'",
        Level = LogLevel.Error
    )]
    public static partial void UnexpectedError(
        this ILogger<GraphWebhookDispatcher> logger,
        string data,
        Exception exception
    );
}

internal class GraphWebhookDispatcher : BackgroundService
{
    private readonly GraphWebhookChannel _webhookChannel;
    private readonly IEnumerable<IGraphWebhookProcessor> _webhookProcessors;
    private readonly ILogger<GraphWebhookDispatcher> _logger;
    private readonly IList<ItemChange> _emptyList;

    // expected values from graph
    private const string Bulk = "bulk";
    private const string Doc = "doc";

    private const string DocId = "docId";
    private const string Items = "items";

    public GraphWebhookDispatcher(GraphWebhookChannel webhookChannel, IEnumerable<IGraphWebhookProcessor> webhookProcessors, ILogger<GraphWebhookDispatcher> logger)
    {
        _webhookChannel = webhookChannel;
        _webhookProcessors = webhookProcessors;
        _logger = logger;
        _emptyList = new List<ItemChange> { };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var stopping = false;
        while (!stopping)
        {
            // Declared outside the try so the general catch can include the payload in its log
            // entry. It is still null if the read itself failed.
            GraphWebhookData? webhookData = null;
            try
            {
                webhookData = await _webhookChannel.ReadAsync(stoppingToken);

                var updateItems = DeserializeItems(webhookData);

                if (updateItems.Count > 0)
                {
                    foreach (var webhookProcessor in _webhookProcessors)
                    {
                        // Processors are awaited one after another, so a slow processor delays the
                        // rest and the next read. If one throws, the remaining processors do not
                        // see this notification.
                        await webhookProcessor.ProcessAsync(updateItems, stoppingToken);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation by the host ends the loop, and the notification being handled is
                // not retried. A processor's own cancellation, such as a timeout, is logged below.
                stopping = true;
            }
            catch (Exception ex)
            {
                _logger.UnexpectedError($"type: {webhookData?.Type}, data: {webhookData?.Data.ToString()}", ex);
            }
        }
    }

    internal IList<ItemChange> DeserializeItems(GraphWebhookData webhookData)
    {
        // Subject matching ignores case, so 'Doc' and 'DOC' both take the doc branch. Action is
        // passed through unchanged.
        switch (webhookData.Type.Subject.ToLowerInvariant())
        {
            case Doc:
                var docId = ReadSingleDocumentId(webhookData.Data);
                if (docId == null)
                {
                    // no items
                    return _emptyList;
                }

                // For example, data {"docId":"a1"} with action "updated" yields one ItemChange
                // built from "a1" and "updated".
                return [new ItemChange(docId, webhookData.Type.Action)];
            case Bulk:
                return ReadBulkItems(webhookData.Data);
            default:
                _logger.UnexpectedSubject(webhookData.Type.Subject, webhookData.Type.Action);
                return _emptyList;
        }
    }

    private string? ReadSingleDocumentId(JsonElement data)
    {
        // If data is not a JSON object, TryGetProperty throws InvalidOperationException, which
        // reaches the general catch in ExecuteAsync. A docId that is not a string makes GetString
        // throw the same way, while a JSON null returns null and produces an empty list.
        if (data.TryGetProperty(DocId, out var docId))
        {
            return docId.GetString();
        }
        else
        {
            _logger.MissingExpectedProperty(DocId, data.ToString());
            return null;
        }
    }

    private IList<ItemChange> ReadBulkItems(JsonElement data)
    {
        if (data.TryGetProperty(Items, out var items))
        {
            // Items must be an object whose values are all strings, such as
            // {"a1":"updated","b2":"deleted"}, which yields two changes with the key as id and the
            // value as action. Any other shape throws JsonException into the general catch, and a
            // literal null yields null.
            var bulkItems = items.Deserialize<Dictionary<string, string>>();

            if (bulkItems == null)
            {
                // no items
                return _emptyList;
            }

            return bulkItems.Select(each => new ItemChange(each.Key, each.Value)).ToList();
        }
        else
        {
            _logger.MissingExpectedProperty(Items, data.ToString());
            return _emptyList;
        }
    }
}
