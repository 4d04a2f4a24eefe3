/*
 * Declares one synchronization call with only a cancellation token. It is registered as a
 * singleton, so one instance serves all callers for the application's lifetime.
 */
namespace Dalnonix.Graph.Cms.ContentSources;

internal interface IGraphContentSourceSynchronizer
{
    /// <summary>
    /// Synchronizes the current state of the object with its underlying data source.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous synchronization operation.</param>
    /// <returns>A task that represents the asynchronous synchronization operation.</returns>
    public Task SynchronizeAsync(CancellationToken cancellationToken = default);
}
