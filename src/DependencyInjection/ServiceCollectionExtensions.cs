/*
 * Registers everything the Graph content sources need in one call. Almost every registration goes
 * through TryAdd or TryAddEnumerable, so services a host registered earlier are kept and a
 * repeated call adds no duplicates. The named HTTP client sits behind a guard: the first run adds
 * the private Marker type, and later runs find Marker in the collection and skip the block. That
 * client reads GraphOptions whenever the factory builds one, sends Basic credentials, and runs
 * through the standard resilience handler with its own limiter, timeouts and retry rule.
 */
using EPiServer.DependencyInjection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using Dalnonix.Graph.Cms.ContentSources.Webhooks;
using Dalnonix.Graph.Core.Configuration;
using Dalnonix.Graph.DependencyInjection;
using System.Net;
using System.Text;

namespace Dalnonix.Graph.Cms.ContentSources.DependencyInjection;

/// <summary>
/// Provides extension methods for registering Dalnonix Graph content sources
/// in an ASP.NET Core dependency injection container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Marker class used to ensure core registrations only run once
    /// even if the method is called multiple times.
    /// </summary>
    private sealed class Marker;

    /// <summary>
    /// Registers Dalnonix Graph content source services, resolvers, providers,
    /// initializers, and related infrastructure in the DI container.
    /// </summary>
    /// <param name="services">
    /// The service collection to configure.
    /// </param>
    /// <returns>
    /// The updated <see cref="IServiceCollection"/>.
    /// </returns>
    public static IServiceCollection AddGraphContentSources(this IServiceCollection services)
    {
        // Core Graph setup
        services.AddGraphCore();

        // Webhooks
        services.AddOptions<GraphWebhookOptions>().BindConfiguration(string.Empty);
        // TryAddSingleton leaves any IContentSourceQuerier already in the collection untouched, so
        // a host that registers its own implementation before calling this method keeps it.
        services.TryAddSingleton<IContentSourceQuerier, GraphContentSourceQuerier>();
        services.TryAddSingleton<IContentDocumentLoader, GraphDocumentLoader>();

        // Core content source services
        services.TryAddSingleton<IExternalContentReferenceResolver, ExternalContentReferenceResolver>();
        services.TryAddSingleton<IGraphContentBuilder, GraphContentBuilder>();
        // The registry is registered under its concrete type first, so the IGraphIdMapper
        // forwarding on the next line has a registration to point at.
        services.TryAddSingleton<GraphIdMapperRegistry>();
        services.TryForward<GraphIdMapperRegistry, IGraphIdMapper>();
        // TryAddEnumerable skips an entry only when the same service and implementation pair is
        // already present. The two content source providers below therefore coexist, while a
        // repeated call adds neither of them again.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentSourceResolver, GraphContentSourceResolver>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<EPiServer.ContentSources.IContentSourceProvider, GraphContentSourceProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<EPiServer.ContentSources.IContentSourceProvider, GraphGlobalContractProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<EPiServer.ContentBindings.IContentBindingExtender, GraphContentBindingExtender>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, GraphContentSourceInitializer>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, GraphAssetUrlGenerator>());

        // Query
        services.TryAddSingleton<ITypeIntrospector, TypeIntrospector>();
        services.TryAddSingleton<IContentSourceQuerier, GraphContentSourceQuerier>();
        services.TryAddSingleton<IGraphSourceLoader, GraphSourceLoader>();
        services.TryAddSingleton<IGraphBackingTypeResolver, GraphBackingTypeResolver>();
        services.TryAddSingleton<GraphSearchProviderFactory>();

        // Validators
        services.AddCmsValidator<GuidFormatValidator>();
        services.AddCmsValidator<GuidNameValidator>();

        // Webhooks registrations
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, GraphWebhookDispatcher>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGraphWebhookProcessor, ExternalContentGraphWebhookProcessor>());
        services.TryAddSingleton<GraphWebhookChannel>();
        services.AddCmsEventSubscriber<EPiServer.ContentSources.ContentSourceEvent, GraphWebhookSubscriber>();
        services.AddInternalMvcControllers();

        // Register TypeIntrospector cache to improve performance
        services.TryAddSingleton<TypeIntrospectorCache>();

        // Global contract
        services.TryAddSingleton<IGraphContentSourceSynchronizer, GraphContentSourceSynchronizer>();
        // One job instance is shared. Both the hosted service entry and the readiness interface
        // resolve this singleton, so callers that wait on readiness observe the same object the
        // host runs.
        services.TryAddSingleton<GraphGlobalContractProvisioningJob>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, GraphGlobalContractProvisioningJob>(sp => sp.GetRequiredService<GraphGlobalContractProvisioningJob>()));
        services.TryAddSingleton<IGraphGlobalContractReadiness>(sp => sp.GetRequiredService<GraphGlobalContractProvisioningJob>());

        // Core-guard
        if (!services.Any(x => x.ServiceType == typeof(Marker)))
        {
            // Marks core registration as completed
            services.AddSingleton<Marker>();

            // Http/json client setup
            services.AddHttpClient(GraphConstants.HttpClientName)
                    .ConfigureHttpClient((services, client) =>
                    {
                        var graphOptions = services.GetRequiredService<IOptions<GraphOptions>>();
                        // Credentials go out as Basic auth: the UTF-8 bytes of "AppKey:Secret" in
                        // Base64. For example, key k with secret s gives "k:s", which encodes to
                        // "azpz".
                        var base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{graphOptions.Value.AppKey}:{graphOptions.Value.Secret}"));
                        // Relative request paths resolve against this address, so a path segment
                        // on the gateway address is kept only when it ends with a slash.
                        client.BaseAddress = graphOptions.Value.GatewayAddress;
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", base64String);
                    })
                    .AddStandardResilienceHandler(options =>
                    {
                        // Override per-request timeout
                        options.RateLimiter.DefaultRateLimiterOptions.PermitLimit = 128;
                        // The handler's limiter admits 128 requests at once and queues up to 1024
                        // more. A request that arrives when both are full fails with a rejection
                        // instead of waiting.
                        options.RateLimiter.DefaultRateLimiterOptions.QueueLimit = 1024;
                        options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(20);
                        // The handler's option validation requires the sampling duration to be at
                        // least twice the attempt timeout. 40 seconds is exactly twice the 20 set
                        // above.
                        options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(40);
                        // Caps one logical request at 120 seconds, retries and delays included,
                        // while each single attempt still ends after 20.
                        options.TotalRequestTimeout.Timeout = TimeSpan.FromSeconds(120);

                        // Retry 522 and 524
                        options.Retry.ShouldHandle = args =>
                        {
                            // 522 and 524 have no HttpStatusCode member, hence the casts. A
                            // response with 503, 522 or 524 is retried. When an exception
                            // occurred, Result is null, so the pattern fails and control falls
                            // through.
                            if (args.Outcome.Result is { StatusCode: (HttpStatusCode)522 or HttpStatusCode.ServiceUnavailable or (HttpStatusCode)524 })
                            {
                                return ValueTask.FromResult(true);
                            }

                            return ValueTask.FromResult(HttpClientResiliencePredicates.IsTransient(args.Outcome));
                        };
                        // Requests with unsafe methods such as POST, PUT or DELETE are never
                        // retried, whatever ShouldHandle returns.
                        options.Retry.DisableForUnsafeHttpMethods();
                    });
        }
        return services;
    }

    /// <summary>
    /// Adds MVC controller services, adds the assembly holding GraphWebhookController as an
    /// application part, and adds an extra feature provider, so the controllers in that assembly
    /// are discovered.
    /// </summary>
    private static IMvcBuilder AddInternalMvcControllers(this IServiceCollection services)
    {
        var mvcBuilder = services.AddControllers();

        // <<Add any additional controllers we need
        mvcBuilder.ConfigureApplicationPartManager(manager =>
        {
            manager.ApplicationParts.Add(new AssemblyPart(typeof(GraphWebhookController).Assembly));
            manager.FeatureProviders.Add(new InternalMvcControllerFeatureProvider());
        });

        return mvcBuilder;
    }
}
