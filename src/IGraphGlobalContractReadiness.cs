/*
 * Implemented by the global contract provisioning job. Callers await it before relying on the
 * contract.
 */
namespace Dalnonix.Graph.Cms.ContentSources;

internal interface IGraphGlobalContractReadiness
{
    Task WaitForReadyAsync(CancellationToken cancellationToken = default);
}
