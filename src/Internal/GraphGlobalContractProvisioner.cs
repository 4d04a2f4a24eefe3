/*
 * Registers four standard content source models with the CMS repository once at host startup, and
 * never overwrites a source whose key the registry already knows. StartAsync hands each model from
 * the static properties to AddContentSourceAsync. That method checks the registry, saves the model
 * through the repository, and logs the result through the generated logger extensions. Only the
 * three injected services are shared state. Each model is built fresh on every access, so no
 * instance is kept between calls.
 */
using EPiServer;
using EPiServer.ContentSources;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Internal
{
    /// <summary>
    /// Automatically provisions the standard Global Content Contract content sources
    /// (Item, Asset Item, Image Item, Changeset Item) on application startup when they do not already exist.
    /// This removes the need for each site to copy the standard mappings into its own configuration file just to
    /// make these sources available in the editorial UI.
    /// </summary>
    /// <remarks>
    /// Sites which still want to define the standard content sources explicitly can do so via configuration or the
    /// database - any source with the same key registered before this provisioner runs is left untouched.
    /// </remarks>
    internal sealed class GraphGlobalContractProvisioner : IHostedService
    {
        private readonly IContentSourceModelRepository _contentSourceModelRepository;
        private readonly IContentSourceRegistry _contentSourceRegistry;
        private readonly ILogger<GraphGlobalContractProvisioner> _logger;

        public GraphGlobalContractProvisioner(
            IContentSourceModelRepository contentSourceModelRepository,
            IContentSourceRegistry contentSourceRegistry,
            ILogger<GraphGlobalContractProvisioner> logger)
        {
            _contentSourceModelRepository = contentSourceModelRepository;
            _contentSourceRegistry = contentSourceRegistry;
            _logger = logger;
        }

        /// <summary>
        /// The four sources are handled one at a time in a fixed order, each awaited before the
        /// next starts. A failure on one is caught inside AddContentSourceAsync, so the remaining
        /// sources are still attempted and startup is not aborted.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await AddContentSourceAsync(Item, cancellationToken);
            await AddContentSourceAsync(AssetItem, cancellationToken);
            await AddContentSourceAsync(ImageItem, cancellationToken);
            await AddContentSourceAsync(ChangesetItem, cancellationToken);
        }

        private async Task AddContentSourceAsync(ContentSourceModel contentSource, CancellationToken cancellationToken)
        {
            // Only the Key is compared, so an existing source with the same key but different
            // mappings or type is left exactly as it is. Its stale settings are not reported.
            if (_contentSourceRegistry.GetModel(contentSource.Key) is not null)
            {
                // The DisplayName ?? Key fallback keeps the log argument non-null for models
                // without a display name. All four models here set one.
                _logger.ContentSourceAlreadyExists(contentSource.Key, contentSource.DisplayName ?? contentSource.Key);
                return;
            }

            try
            {
                // The cancellation token from host startup is passed through here. A cancelled
                // startup therefore surfaces as an exception from this call and goes to the catch
                // below.
                await _contentSourceModelRepository.SaveAsync(contentSource,
                    SkipContentSourceValidation.None,
                    cancellationToken);

                _logger.ProvisionedContentSource(contentSource.Key, contentSource.DisplayName ?? contentSource.Key);
            }
            catch (Exception ex)
            {
                _logger.FailedToProvisionContentSource(ex, contentSource.Key, contentSource.DisplayName ?? contentSource.Key);
            }
        }

        /// <summary>
        /// Each getter returns a new ContentSourceModel, so callers can change the result without
        /// affecting later provisioning. The four models differ only in Key, SourceType and
        /// DisplayName, and SourceType is the Key prefixed with an underscore. All four map Id and
        /// Name to the same _itemMetadata fields. This one is internal while the other three are
        /// private.
        /// </summary>
        internal static ContentSourceModel Item
        {
            get
            {
                return new ContentSourceModel
                {
                    Key = "Item",
                    SourceKey = "default",
                    SourceType = "_Item",
                    DisplayName = "Item",
                    Type = "globalcontract",
                    KeyFormat = EPiServer.ContentSources.GuidFormat.Undefined,
                    ContentTypeBase = EPiServer.DataAbstraction.ContentTypeBase.Undefined,
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { "Id", "_itemMetadata.key" },
                        { "Name", "_itemMetadata.displayName" }
                    }
                };
            }
        }

        /// <summary>
        /// Same shape as Item: Key "AssetItem" gives SourceType "_AssetItem" and DisplayName "Asset
        /// Item".
        /// </summary>
        private static ContentSourceModel AssetItem
        {
            get
            {
                return new ContentSourceModel
                {
                    Key = "AssetItem",
                    SourceKey = "default",
                    SourceType = "_AssetItem",
                    DisplayName = "Asset Item",
                    Type = "globalcontract",
                    KeyFormat = EPiServer.ContentSources.GuidFormat.Undefined,
                    ContentTypeBase = EPiServer.DataAbstraction.ContentTypeBase.Undefined,
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { "Id", "_itemMetadata.key" },
                        { "Name", "_itemMetadata.displayName" }
                    }
                };
            }
        }

        /// <summary>
        /// Same shape as Item: Key "ImageItem" gives SourceType "_ImageItem".
        /// </summary>
        private static ContentSourceModel ImageItem
        {
            get
            {
                return new ContentSourceModel
                {
                    Key = "ImageItem",
                    SourceKey = "default",
                    SourceType = "_ImageItem",
                    DisplayName = "Image Item",
                    Type = "globalcontract",
                    KeyFormat = EPiServer.ContentSources.GuidFormat.Undefined,
                    ContentTypeBase = EPiServer.DataAbstraction.ContentTypeBase.Undefined,
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { "Id", "_itemMetadata.key" },
                        { "Name", "_itemMetadata.displayName" }
                    }
                };
            }
        }

        /// <summary>
        /// Same shape as Item: Key "ChangesetItem" gives SourceType "_ChangesetItem".
        /// </summary>
        private static ContentSourceModel ChangesetItem
        {
            get
            {
                return new ContentSourceModel
                {
                    Key = "ChangesetItem",
                    SourceKey = "default",
                    SourceType = "_ChangesetItem",
                    DisplayName = "Changeset Item",
                    Type = "globalcontract",
                    KeyFormat = EPiServer.ContentSources.GuidFormat.Undefined,
                    ContentTypeBase = EPiServer.DataAbstraction.ContentTypeBase.Undefined,
                    PropertyMappings = new Dictionary<string, string>
                    {
                        { "Id", "_itemMetadata.key" },
                        { "Name", "_itemMetadata.displayName" }
                    }
                };
            }
        }

        /// <summary>
        /// The service is stopped with application shutdown - this must not have any side effects on the database.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing is undone on shutdown, so the provisioned sources stay in storage across
            // restarts. The existence check then skips them.
            return Task.CompletedTask;
        }
    }
}
