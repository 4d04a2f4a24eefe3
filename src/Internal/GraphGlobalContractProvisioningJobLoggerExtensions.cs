/*
 * Defines compile-time generated log methods for the content source provisioning job, each with a
 * fixed event id, level and message template. The logging source generator writes the bodies of
 * these partial methods. Placeholders such as {Key} bind to the parameters after the logger. An
 * Exception parameter is attached to the entry itself rather than written into the text. Because
 * these are extension methods on ILogger of the job type, only that job's typed logger can call
 * them.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal;

internal static partial class GraphGlobalContractProvisioningJobLoggerExtensions
{
    /// <summary>
    /// Key and DisplayName become structured properties as well as text, so entries for one source
    /// can be filtered by its key.
    /// </summary>
    [LoggerMessage(EventId = 17, Level = LogLevel.Information, Message = "Provisioned content source {Key} ({DisplayName}).")]
    public static partial void ProvisionedContentSource(this ILogger<GraphGlobalContractProvisioningJob> logger, string key, string displayName);

    [LoggerMessage(EventId = 18, Level = LogLevel.Information, Message = "Content source already exists {Key} ({DisplayName}).")]
    public static partial void ContentSourceAlreadyExists(this ILogger<GraphGlobalContractProvisioningJob> logger, string key, string displayName);

    [LoggerMessage(EventId = 19, Level = LogLevel.Error, Message = "Failed to provision content source {Key} ({DisplayName}).")]
    public static partial void FailedToProvisionContentSource(this ILogger<GraphGlobalContractProvisioningJob> logger, Exception ex, string key, string displayName);

    /// <summary>
    /// Each retry logs its attempt number and wait; Delay is a TimeSpan shown in its default
    /// format, for example 00:00:05 for five seconds.
    /// </summary>
    [LoggerMessage(EventId = 25, Level = LogLevel.Information, Message = "Graph source '{SourceKey}' does not contain required global contract types yet. Attempt {Attempt}, waiting {Delay}.")]
	public static partial void RetryingDefaultSchemaCheck(
		this ILogger<GraphGlobalContractProvisioningJob> logger,
		string sourceKey,
		int attempt,
		TimeSpan delay);

    [LoggerMessage(EventId = 29, Level = LogLevel.Information, Message = "Optional content source {Key} ({DisplayName}) is not supported by Graph; skipping.")]
	public static partial void OptionalContentSourceNotSupported(
		this ILogger<GraphGlobalContractProvisioningJob> logger,
		string key,
		string displayName);

    /// <summary>
    /// MaxAttempts is whatever limit the caller passes.
    /// </summary>
    [LoggerMessage(EventId = 30, Level = LogLevel.Error, Message = "Graph source '{SourceKey}' did not become ready after {MaxAttempts} attempts.")]
	public static partial void DefaultSchemaNotReadyAfterMaxRetries(
		this ILogger<GraphGlobalContractProvisioningJob> logger,
		Exception ex,
		string sourceKey,
		int maxAttempts);

    [LoggerMessage(EventId = 31, Level = LogLevel.Error, Message = "Failed to check readiness of Graph source '{SourceKey}'.")]
	public static partial void FailedToCheckDefaultSchemaReadiness(this ILogger<GraphGlobalContractProvisioningJob> logger, Exception ex, string sourceKey);

    /// <summary>
    /// This failure is logged at Warning, while the per-source and readiness failures are logged at
    /// Error, and it has no source key.
    /// </summary>
    [LoggerMessage(EventId = 32, Level = LogLevel.Warning, Message = "Failed to synchronize content sources during global contract provisioning.")]
	public static partial void FailedToSynchronizeContentSources(this ILogger<GraphGlobalContractProvisioningJob> logger, Exception ex);
}
