/*
 * The webhook registration job, end to end: saving and deleting graph content sources in the host's
 * model repository keeps this site's callback registered at the Graph replacement, which is read
 * back through the add-on's Graph client. Data: the Graph replacement's sample data.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EPiServer.ContentSources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Tests;

public class WebhookRegistrationTests
{
    /// <summary>
    /// This is the callback expected when Platform:DefaultHostname is "cms.test": https, that host
    /// and the fixed webhook path.
    /// </summary>
    private const string Callback = "https://cms.test/_cms/webhooks/graph";

    [Fact]
    public async Task SavingAGraphSourceRegistersThisSitesCallbackWithTheKeyAtGraph()
    {
        await using var host = await StartAsync("cms.test");

        await host.SaveAsync(GraphTestHost.GraphSource("articles", "sample", "Article", "_itemMetadata.key", "_itemMetadata.displayName"));

        // Single also shows that the one save added exactly one registration.
        var registration = Assert.Single(await RegistrationsAsync(host));
        Assert.Equal(Callback, Url(registration));
        Assert.Equal("POST", (string?)registration["request"]!["method"]);
        Assert.Equal(GraphTestHost.WebhookApiKey, Key(registration));
    }

    [Fact]
    public async Task SavingReplacesRegistrationsWithAnotherKeyKeepsCurrentOnesAndOtherSitesAndDeletingTheLastGraphSourceRemovesThem()
    {
        await using var host = await StartAsync("cms.test");
        // Seeds Graph directly with a registration for another site and one for this site's
        // callback under an outdated key.
        await RegisterAsync(host, "https://other.test/_cms/webhooks/graph", "other-key");
        await RegisterAsync(host, Callback, "old-key");

        await host.SaveAsync(GraphTestHost.GraphSource("articles", "sample", "Article", "_itemMetadata.key", "_itemMetadata.displayName"));
        // After the first save, the old-key registration for this callback has been replaced;
        // current is the replacement.
        var current = (await RegistrationsAsync(host)).Single(r => Url(r) == Callback);
        // The second save must leave current in place; its id is checked below.
        await host.SaveAsync(GraphTestHost.GraphSource("assets", "sample", "Asset", "_itemMetadata.key", "_itemMetadata.displayName"));

        Assert.Equal(GraphTestHost.WebhookApiKey, Key(current));
        var registrations = await RegistrationsAsync(host);
        // Only this site's current registration and the other site's remain.
        Assert.Equal(2, registrations.Count);
        Assert.Contains(registrations, r => (string?)r["id"] == (string?)current["id"]);
        Assert.Contains(registrations, r => Key(r) == "other-key");

        // Deleting one of two graph sources keeps the registration; deleting the last removes this
        // site's, leaving only the other site's.
        await host.Get<IContentSourceModelRepository>().DeleteAsync("articles");
        Assert.Equal(2, (await RegistrationsAsync(host)).Count);
        await host.Get<IContentSourceModelRepository>().DeleteAsync("assets");
        Assert.Equal("other-key", Key(Assert.Single(await RegistrationsAsync(host))));
    }

    [Theory]
    [InlineData(null, "missing configuration value")]
    [InlineData("https://cms.test", "contained an invalid value 'https://cms.test'")]
    public async Task AMissingHostNameOrOneWithASchemeOnlyLogsAWarning(string? hostname, string warning)
    {
        await using var host = await StartAsync(hostname);

        await host.SaveAsync(GraphTestHost.GraphSource("articles", "sample", "Article", "_itemMetadata.key", "_itemMetadata.displayName"));

        Assert.Empty(await RegistrationsAsync(host));
        // The save still succeeds; only a warning from the category ending in
        // GraphWebhookSubscriber records why nothing was registered.
        Assert.Contains(host.Logs.Entries, e => e.Category.EndsWith("GraphWebhookSubscriber") && e.Level == LogLevel.Warning && e.Message.Contains(warning));
    }

    /// <summary>
    /// A null value in the settings dictionary leaves Platform:DefaultHostname without a value,
    /// which is the missing case.
    /// </summary>
    private static Task<GraphTestHost> StartAsync(string? hostname) =>
        GraphTestHost.StartAsync(["default.json", "sample.json"], settings: new() { ["Platform:DefaultHostname"] = hostname });

    /// <summary>
    /// The relative "api/webhooks" paths below depend on this named client's base address.
    /// </summary>
    private static HttpClient GraphClient(GraphTestHost host) =>
        host.Get<IHttpClientFactory>().CreateClient("GraphContentSourceClient");

    /// <summary>
    /// The ! turns null array entries into non-null nodes.
    /// </summary>
    private static async Task<List<JsonNode>> RegistrationsAsync(GraphTestHost host) =>
        (await GraphClient(host).GetFromJsonAsync<JsonArray>("api/webhooks"))!.Select(r => r!).ToList();

    private static string? Url(JsonNode registration) => (string?)registration["request"]!["url"];

    /// <summary>
    /// The key is read from the headers object stored with the registration's request.
    /// </summary>
    private static string? Key(JsonNode registration) => (string?)registration["request"]!["headers"]!["opti-webhook-api-key"];

    /// <summary>
    /// EnsureSuccessStatusCode makes a failed seed fail the test at once instead of at a later
    /// assertion.
    /// </summary>
    private static async Task RegisterAsync(GraphTestHost host, string url, string key) =>
        (await GraphClient(host).PostAsJsonAsync("api/webhooks", new JsonObject
        {
            ["request"] = new JsonObject { ["url"] = url, ["method"] = "POST", ["headers"] = new JsonObject { ["opti-webhook-api-key"] = key } },
        })).EnsureSuccessStatusCode();
}
