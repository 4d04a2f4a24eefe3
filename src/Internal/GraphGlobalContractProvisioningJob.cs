/*
 * Registers four standard content source models with the CMS repository once at host startup, and
 * never overwrites a source whose key the registry already knows. StartAsync starts a background
 * run that waits, retrying, until the default Graph source holds the global contract types, then
 * hands each model from the static properties to AddContentSourceAsync and synchronizes the graph
 * content sources. That method checks the registry, saves the model through the repository, and
 * logs the result through the generated logger extensions. Readiness completes when the run ends.
 * Each model is built fresh on every access, so no instance is kept between calls.
 */
using EPiServer;
using EPiServer.ContentSources;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;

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
    internal sealed class GraphGlobalContractProvisioningJob : IHostedService, IGraphGlobalContractReadiness
    {
        private readonly IContentSourceModelRepository _contentSourceModelRepository;
        private readonly IContentSourceRegistry _contentSourceRegistry;
        private readonly ITypeIntrospector _typeIntrospector;
        private readonly IGraphContentSourceSynchronizer _contentSourceSynchronizer;
        private readonly ILogger<GraphGlobalContractProvisioningJob> _logger;
        private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly CancellationTokenSource _stopping = new();
        private Task _run = Task.CompletedTask;

        /// <summary>
        /// How often the default source is checked for the global contract types, and the wait
        /// between two checks.
        /// </summary>
        internal int MaxAttempts { get; set; } = 12;
        internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(5);

        public GraphGlobalContractProvisioningJob(
            IContentSourceModelRepository contentSourceModelRepository,
            IContentSourceRegistry contentSourceRegistry,
            ITypeIntrospector typeIntrospector,
            IGraphContentSourceSynchronizer contentSourceSynchronizer,
            ILogger<GraphGlobalContractProvisioningJob> logger)
        {
            _contentSourceModelRepository = contentSourceModelRepository;
            _contentSourceRegistry = contentSourceRegistry;
            _typeIntrospector = typeIntrospector;
            _contentSourceSynchronizer = contentSourceSynchronizer;
            _logger = logger;
        }

        /// <summary>
        /// The run goes on in the background, so host start is not held up while Graph gets ready.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _run = Task.Run(() => RunAsync(_stopping.Token), CancellationToken.None);
            return Task.CompletedTask;
        }

        public Task WaitForReadyAsync(CancellationToken cancellationToken = default) => _ready.Task.WaitAsync(cancellationToken);

        /// <summary>
        /// The four sources are handled one at a time in a fixed order, each awaited before the
        /// next starts. A failure on one is caught inside AddContentSourceAsync, so the remaining
        /// sources are still attempted and startup is not aborted.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                var contentTypeNames = await WaitForDefaultSchemaAsync(cancellationToken);
                if (contentTypeNames is null)
                {
                    return;
                }

                await AddContentSourceAsync(Item, cancellationToken);
                await AddContentSourceAsync(AssetItem, cancellationToken);
                await AddContentSourceAsync(ImageItem, cancellationToken);
                if (contentTypeNames.Contains(TypeIntrospectorHelpers.GlobalContractChangesetItemKey))
                {
                    await AddContentSourceAsync(ChangesetItem, cancellationToken);
                }
                else
                {
                    _logger.OptionalContentSourceNotSupported(ChangesetItem.Key, ChangesetItem.DisplayName ?? ChangesetItem.Key);
                }

                try
                {
                    await _contentSourceSynchronizer.SynchronizeAsync(cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.FailedToSynchronizeContentSources(ex);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            finally
            {
                _ready.TrySetResult();
            }
        }

        /// <summary>
        /// Returns the default source's content type names once _Item, _AssetItem and _ImageItem are
        /// among them, or null when they are still missing after the last attempt.
        /// </summary>
        private async Task<IReadOnlySet<string>?> WaitForDefaultSchemaAsync(CancellationToken cancellationToken)
        {
            const string sourceKey = TypeIntrospectorHelpers.DefaultSource;
            Exception? lastError = null;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var names = await _typeIntrospector.TryGetContentTypeNamesAsync(sourceKey, cancellationToken);
                    if (names is not null
                        && names.Contains(TypeIntrospectorHelpers.GlobalContractItemKey)
                        && names.Contains(TypeIntrospectorHelpers.GlobalContractAssetItemKey)
                        && names.Contains(TypeIntrospectorHelpers.GlobalContractImageItemKey))
                    {
                        return names;
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.FailedToCheckDefaultSchemaReadiness(ex, sourceKey);
                    lastError = ex;
                }

                if (attempt >= MaxAttempts)
                {
                    _logger.DefaultSchemaNotReadyAfterMaxRetries(
                        lastError ?? new InvalidOperationException($"Graph source '{sourceKey}' lacks the global contract types."),
                        sourceKey,
                        MaxAttempts);
                    return null;
                }

                _logger.RetryingDefaultSchemaCheck(sourceKey, attempt, RetryDelay);
                await Task.Delay(RetryDelay, cancellationToken);
            }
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
                // The job's stopping token is passed through here. A stop during the run therefore
                // surfaces as an exception from this call and goes to the catch below.
                await _contentSourceModelRepository.SaveAsync(contentSource,
                    SkipContentSourceValidation.No,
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
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing is undone on shutdown, so the provisioned sources stay in storage across
            // restarts. The existence check then skips them. Only a run still going is cancelled.
            _stopping.Cancel();
            await _run.WaitAsync(cancellationToken);
        }
    }
}
