/*
 * Stands in for the Graph client's settings class. It holds the gateway address and the app key and
 * secret that make up the Basic credentials; AddGraphCore binds it from the "Graph" section.
 */
namespace Dalnonix.Graph.Core.Configuration;

public class GraphOptions
{
    public Uri? GatewayAddress { get; set; }

    public string AppKey { get; set; } = string.Empty;

    public string Secret { get; set; } = string.Empty;
}
