/*
 * The start job: the host stand-in's registrations plus AddGraphContentSources() give a host whose
 * registered services all resolve and whose hosted services start and stop.
 */
using System.Net;
using Dalnonix.Graph.Cms.ContentSources.DependencyInjection;
using EPiServer.ContentSources;
using EPiServer.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalnonix.Graph.Cms.ContentSources.Tests;

public class StartTests
{
    [Fact]
    public async Task HostWithTheAddOnResolvesItsServicesAndStartsAndStopsItsHostedServices()
    {
        // Without await using, because disposal is itself under test at the end, bounded to 30
        // seconds.
        var host = await GraphTestHost.StartAsync(["default.json"]);

        // A fresh collection built with the same two calls lists the service types to check; open
        // generic definitions are skipped because they cannot be resolved directly, and Distinct
        // resolves each type once.
        var registrations = new ServiceCollection().AddCmsHost().AddGraphContentSources();
        foreach (var serviceType in registrations.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
        {
            // Resolving every registration of the type makes any service that fails to construct
            // throw here.
            Assert.All(host.Services.GetServices(serviceType), Assert.NotNull);
        }

        var hostedServices = host.Services.GetServices<IHostedService>().Select(s => s.GetType().Name).ToList();
        // Superset allows other hosted services; the four add-on services are matched by type
        // name.
        Assert.Superset(new HashSet<string> { "GraphContentSourceInitializer", "GraphAssetUrlGenerator", "GraphWebhookDispatcher", "GraphGlobalContractProvisioningJob" }, hostedServices.ToHashSet());
        // The Item model shows that the contract job finished before StartAsync returned.
        Assert.NotNull(host.Get<IContentSourceRegistry>().GetModel("Item"));

        await host.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task WebhookEndpointRefusesAWrongKeyAndAcceptsTheConfiguredOne()
    {
        // Readiness is not awaited because only the webhook endpoint is exercised.
        await using var host = await GraphTestHost.StartAsync(["default.json"], waitForReady: false);
        using var client = new HttpClient { BaseAddress = host.HostAddress };
        const string body = """{"type":{"subject":"doc","action":"updated"},"data":{"docId":"a1"}}""";

        using var missing = await client.PostAsync("_cms/webhooks/graph", new StringContent(body));
        // The wrong key differs from the configured one only in letter case, so acceptance
        // requires an exact match.
        using var wrong = new HttpRequestMessage(HttpMethod.Post, "_cms/webhooks/graph") { Content = new StringContent(body), Headers = { { "opti-webhook-api-key", "TEST-WEBHOOK-KEY" } } };
        using var right = new HttpRequestMessage(HttpMethod.Post, "_cms/webhooks/graph") { Content = new StringContent(body), Headers = { { "opti-webhook-api-key", GraphTestHost.WebhookApiKey } } };

        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await client.SendAsync(right)).StatusCode);
    }
}
