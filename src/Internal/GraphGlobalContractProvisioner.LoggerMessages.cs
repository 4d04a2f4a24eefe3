/*
 * Defines source-generated logging methods for the three outcomes of provisioning a single content
 * source. The key and display name are placed into the structured message template.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal
{
    /// <summary>
    /// Logger messages for <see cref="GraphGlobalContractProvisioner"/>.
    /// </summary>
    internal static partial class GraphGlobalContractProvisionerLoggerExtensions
    {
        /// <summary>
        /// Event IDs 17, 18 and 19 tell the three outcomes apart in structured logs, so each ID
        /// must stay unique within this category.
        /// </summary>
        [LoggerMessage(17, LogLevel.Information, "Provisioned content source {Key} ({DisplayName}).")]
        public static partial void ProvisionedContentSource(
            this ILogger<GraphGlobalContractProvisioner> logger,
            string key,
            string displayName);

        [LoggerMessage(18, LogLevel.Information, "Content source already exists {Key} ({DisplayName}).")]
        public static partial void ContentSourceAlreadyExists(
            this ILogger<GraphGlobalContractProvisioner> logger,
            string key,
            string displayName);

        /// <summary>
        /// The Exception parameter is recognised by the generator and attached as the log entry's
        /// exception, not as a template placeholder. Only Key and DisplayName fill the message.
        /// </summary>
        [LoggerMessage(19, LogLevel.Warning, "Failed to provision content source {Key} ({DisplayName}).")]
        public static partial void FailedToProvisionContentSource(
            this ILogger<GraphGlobalContractProvisioner> logger,
            Exception ex,
            string key,
            string displayName);
    }
}
