/*
 * Buffers parsed webhook notifications between the HTTP endpoint, which writes into it, and a
 * single background reader that awaits items in arrival order. The channel holds at most 100
 * entries, accepts writes from many requests at once, and logs the subject and action of any write
 * it refuses. It also registers a queue gauge on a meter so the buffer can be watched through
 * metrics.
 */
using System;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Core.Extensions;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal static partial class WebhookChannelExtensions
{
    /// <summary>
    /// Source-generated logging method: the generator supplies the body at build time, which is why
    /// both the class and the method are partial.
    /// </summary>
    [LoggerMessage(
        Message = "Skipped processing event with subject '{subject}' and action '{action}' due to full buffer.",
        Level = LogLevel.Error
    )]
    public static partial void DroppedData(
        this ILogger<GraphWebhookChannel> logger,
        string subject,
        string action
    );
}

/// <summary>
/// A bounded channel that buffers incoming write notifications from Graph.
/// </summary>
internal class GraphWebhookChannel
{
    private readonly Channel<GraphWebhookData> _contentChangeChannel;
    private readonly ILogger<GraphWebhookChannel> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GraphWebhookChannel" /> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="meterFactory">Factory for creating meter used to create metrics.</param>
    public GraphWebhookChannel(ILogger<GraphWebhookChannel> logger, IMeterFactory meterFactory)
    {
        // SingleReader matches the one dispatcher loop, and SingleWriter is false because
        // concurrent requests write at the same time. When full, TryWrite refuses the new item, so
        // the loss is logged and reported.
        var boundedChannelOptions = new BoundedChannelOptions(100)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        };

        _contentChangeChannel = Channel.CreateBounded<GraphWebhookData>(boundedChannelOptions);
        _logger = logger;

        var meter = meterFactory.CreateMeter(nameof(Dalnonix.Graph.Cms.ContentSources));
        // A callback is passed rather than a value, so the figure is computed from the channel
        // each time it is invoked.
        meter.Observe(
            "queue_depth",
            () => _contentChangeChannel.GetCountOrMaxInt(),
            "{count}",
            "Actual depth of the queue where webhook queries are being queued"
        );
    }

    /// <summary>
    /// Try adding invalidation items into queue.
    /// </summary>
    /// <param name="item">The ItemChange DTO that describes a Graph change that CMS needs to invalidate.</param>
    /// <returns>True if the item was queued, false if bounded queue dropped data.</returns>
    internal bool TryWrite(GraphWebhookData item)
    {
        var success = _contentChangeChannel.Writer.TryWrite(item);

        if (!success)
        {
            // Only the subject and action are logged, so the data payload of a refused
            // notification is not recorded anywhere.
            _logger.DroppedData(item.Type.Subject, item.Type.Action);
        }

        return success;
    }

    /// <summary>
    /// Reads data ready for invalidation.
    /// Will wait for data asynchronously if not available.
    /// </summary>
    /// <param name="stoppingToken">Token, when sent a stop signal by host stops this task (comes from the caller).</param>
    /// <returns>Task that completes when data is available.</returns>
    public ValueTask<GraphWebhookData> ReadAsync(CancellationToken stoppingToken)
    {
        // Completes once an item is available. If stoppingToken is cancelled first, the task
        // throws OperationCanceledException, which the dispatcher treats as its signal to stop.
        return _contentChangeChannel.Reader.ReadAsync(stoppingToken);
    }
}
