/*
 * Stands in for the Graph client's DI registration. AddGraphCore binds GraphOptions from "Graph",
 * adds the metrics services and registers IGraphClient on a named HTTP client whose base address
 * and Basic credentials ("AppKey:Secret" in base64) come from GraphOptions. A marker makes repeated
 * calls add nothing, and an IGraphClient registered earlier by the host is kept.
 */
using System.Net.Http.Headers;
using System.Text;
using Dalnonix.Graph.Core.Client;
using Dalnonix.Graph.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.DependencyInjection;

public static class ServiceCollectionExtensions
{
    private const string ClientName = "Dalnonix.Graph.Core.Client";

    private sealed class Marker;

    public static IServiceCollection AddGraphCore(this IServiceCollection services)
    {
        if (services.Any(d => d.ServiceType == typeof(Marker)))
        {
            return services;
        }

        services.AddSingleton<Marker>();
        services.AddOptions<GraphOptions>().BindConfiguration("Graph");
        services.AddMetrics();
        services.AddHttpClient(ClientName, (sp, client) =>
        {
            var options = sp.GetRequiredService<IOptions<GraphOptions>>().Value;
            client.BaseAddress = options.GatewayAddress;
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.AppKey}:{options.Secret}")));
        });
        services.TryAddTransient<IGraphClient>(sp => new GraphClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient(ClientName)));
        return services;
    }
}
