/*
 * The content jobs, end to end: with graph content sources saved as an administrator would, items of
 * the Graph replacement load as CMS content (and from the content cache the second time), search
 * through the source's search provider, get stable ids, give asset URLs, answer content binding
 * imports and are refreshed by the webhook endpoint. Data: the sample source (GUID keys) and
 * TestData/content.json, source "cmp" (Photo with upper-case GUID keys, Store with string keys,
 * Shelf with int keys).
 */
using System.Net;
using EPiServer;
using EPiServer.ContentBindings;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Internal;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using Dalnonix.Graph.Cms.ContentSources.Webhooks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Tests;

/// <summary>
/// Every test starts a host over three data files and saves the sources it names, as an
/// administrator would. Link resolves an external id to a content link and creates the mapping when
/// it is missing. Load returns null instead of throwing, so absent items can be asserted. Webhooks
/// go to the host over HTTP with the API key and are answered with 202 before they are processed,
/// so effects are awaited with UntilAsync polling. The host's collected log entries count Graph
/// requests and show the warnings and errors the add-on reports.
/// </summary>
public class ContentJobTests
{
    private const string RedCarArticle = "b6e0f3a2-91c4-4d7e-8a5b-0f2e6c9d1a47";
    private const string RedCarAsset = "3f2a9c1e-5b7d-4e8a-9c01-2d4b6f8a0e13";
    /// <summary>
    /// Harbour and the keys below it are written as 32 upper-case hex digits without hyphens, the
    /// way the cmp Photo keys are stored.
    /// </summary>
    private const string Harbour = "A1B2C3D4E5F60718293A4B5C6D7E8F90";
    private const string Quay = "C0FFEE00123445678899AABBCCDDEEFF";
    private const string OldScan = "C0FFEE0012344567CCDDEEFF8899AABB"; // same GetHashCode() as Quay

    [Fact]
    public async Task LoadingAnItemOfAGuidKeyedSourceGivesReadOnlyPublishedContentWithItsValuesAndCachesIt()
    {
        await using var host = await StartAsync("assets", "articles");
        var link = Link(host, "articles", RedCarArticle);

        var article = Load(host, link)!;
        Assert.Equal("Choosing a red car", article.Name);
        // _id is Graph's own document id. It differs from the key used for the link.
        Assert.Equal("sample-article-1", article.Property["_id"]!.Value);
        Assert.Equal("Choosing a red car", article.Property["title"]!.Value);
        Assert.Equal(["cars", "colour"], (IList<string>)article.Property["tags"]!.Value!);
        Assert.Equal("Ada Lind", ((BlockData)article.Property["author"]!.Value!).Property["name"]!.Value);
        // The hero image is a reference into another Graph source, so it comes back as that
        // source's link for the asset key.
        Assert.Equal(Link(host, "assets", RedCarAsset), article.Property["heroImage"]!.Value);
        Assert.True(((IReadOnly)article).IsReadOnly);
        Assert.Equal(VersionStatus.Published, ((IVersionable)article).Status);
        // An item that Graph does not have loads as null rather than throwing.
        Assert.Null(Load(host, Link(host, "articles", Guid.NewGuid().ToString())));

        host.WriteData("sample.json", host.ReadData("sample.json").Replace("Choosing a red car", "Choosing a blue car"));
        // The data file now says blue, but the second load still returns red, which shows it came
        // from the content cache and not from Graph.
        Assert.Equal("Choosing a red car", Load(host, link)!.Name);
    }

    [Fact]
    public async Task LoadingAnItemOfAStringOrIntKeyedSourceGivesItsValues()
    {
        await using var host = await StartAsync("photos", "stores", "shelves");

        var store = Load(host, Link(host, "stores", "wheel-world"))!;
        Assert.Equal("Wheel World", store.Name);
        Assert.Equal("store-2", store.Property["_id"]!.Value);
        // Float and boolean fields come back as typed values, not as strings.
        Assert.Equal(4.5, store.Property["rating"]!.Value);
        Assert.Equal(true, store.Property["open"]!.Value);
        Assert.Equal(["bikes", "repair"], (IList<string>)store.Property["tags"]!.Value!);
        // A list of blocks keeps Graph's order of items.
        Assert.Equal(["Bergen", "Oslo"], ((IList<BlockData>)store.Property["branches"]!.Value!).Select(b => b.Property["city"]!.Value));
        // A list of asset references points into the photos source.
        Assert.Equal([Link(host, "photos", Harbour)], (IList<ContentReference>)store.Property["gallery"]!.Value!);
        Assert.Null(Load(host, Link(host, "stores", "gone")));

        // Shelf keys are ints, so the external id is passed as the string "7", and the number
        // field reads back as an int.
        var shelf = Load(host, Link(host, "shelves", "7"))!;
        Assert.Equal("Top shelf", shelf.Name);
        Assert.Equal(7, shelf.Property["number"]!.Value);
    }

    [Fact]
    public async Task SearchFindsMatchingItemsByRelevanceWithNameAndEditUrl()
    {
        await using var host = await StartAsync("stores");

        var results = Search(host, "graph/stores/cmp/Store").Search(new Query { SearchQuery = "Bike" }).ToList();

        // Results come in relevance order, and titles are HTML-encoded, so "&" reads "&amp;".
        Assert.Equal(["Wheel World", "Apex &amp; Co"], results.Select(r => r.Title));
        // The result URL is the CMS edit URL with the content link as id.
        Assert.Equal("/edit/?id=" + Link(host, "stores", "wheel-world"), results[0].Url);
    }

    [Fact]
    public async Task SearchSkipsGraphForAnEmptyQueryOrTheRecycleBinDropsKeysOutOfFormatAndLogsGraphErrors()
    {
        await using var host = await StartAsync("photos", "stores");
        var search = Search(host, "graph/stores/cmp/Store");
        var wasteBasket = ContentReference.WasteBasket.ToString();
        var queries = GraphQueries(host);

        // A whitespace query returns nothing.
        Assert.Empty(search.Search(new Query { SearchQuery = " " }));
        // A search rooted only in the recycle bin returns nothing.
        Assert.Empty(search.Search(new Query { SearchQuery = "bike", SearchRoots = [wasteBasket] }));
        // The count of Graph requests in the log is unchanged, so neither search called Graph.
        Assert.Equal(queries, GraphQueries(host));
        // When another root is given alongside the recycle bin, Graph is queried.
        Assert.Equal(2, search.Search(new Query { SearchQuery = "bike", SearchRoots = [wasteBasket, "1"] }).Count());
        // MaxResults cuts the list after the top hit.
        Assert.Equal(["Wheel World"], search.Search(new Query { SearchQuery = "bike", MaxResults = 1 }).Select(r => r.Title));
        // A hit whose name is empty still comes back, with an empty title.
        Assert.Equal([""], search.Search(new Query { SearchQuery = "comics" }).Select(r => r.Title));
        // Of the matching photos, only Harbour comes back; the warning naming 'harbour-2' shows
        // that its key was dropped as not fitting the source's key format.
        Assert.Equal(["Harbour at dawn"], Search(host, "graph/photos/cmp/Photo").Search(new Query { SearchQuery = "harbour" }).Select(r => r.Title));
        Assert.Contains(host.Logs.Entries, e => e.Level == LogLevel.Warning && e.Category.EndsWith("GraphSearchProvider") && e.Message.Contains("'harbour-2'"));

        // Renaming the type in the data makes Graph answer with an error for Store.
        host.WriteData("content.json", host.ReadData("content.json").Replace("\"Store\"", "\"Shop\""));
        Assert.Empty(search.Search(new Query { SearchQuery = "bike" }));
        // The search then returns nothing, and the error is logged instead of being thrown.
        Assert.Contains(host.Logs.Entries, e => e.Level == LogLevel.Error && e.Category.EndsWith("GraphSearchProvider") && e.Message.Contains("Unknown type 'Store'"));
    }

    [Fact]
    public async Task GuidKeysGiveStableLinksMappedBackInTheKeyFormatAndOtherKeysAreIdentityMappings()
    {
        await using var host = await StartAsync("photos", "stores");
        var registry = host.Get<GraphIdMapperRegistry>();

        var photo = Link(host, "photos", Harbour);
        // Asking again gives the same link, so links are stable.
        Assert.Equal(photo, Link(host, "photos", Harbour));
        // The permanent link GUID is the Graph key itself.
        Assert.Equal(Guid.Parse(Harbour), host.Get<IPermanentLinkMapper>().Find(photo)!.Guid);
        // Mapping back gives the key in its stored format: upper case, no hyphens.
        Assert.Equal(Harbour, registry.Resolve(photo)!.Value.ExternalId);
        // The content resolver finds the content by that GUID, and an unknown GUID gives null.
        Assert.Equal(photo, host.Get<IContentResolverRegistry>().ResolveContent(Guid.Parse(Harbour))!.ContentLink);
        Assert.Null(host.Get<IContentResolverRegistry>().ResolveContent(Guid.NewGuid()));

        var store = Link(host, "stores", "wheel-world");
        // String keys are not GUIDs, so they go through identity mappings under the source key.
        Assert.Equal(store, host.Get<IdentityMappingService>().Get("stores", "wheel-world", false)!.ContentLink);
        Assert.Equal("wheel-world", registry.Resolve(store)!.Value.ExternalId);
    }

    [Fact]
    public async Task GuidKeysWithTheSameHashCodeGetDistinctStableLinks()
    {
        await using var host = await StartAsync("photos");

        var (quay, oldScan) = (Link(host, "photos", Quay), Link(host, "photos", OldScan));

        // Keys whose hash codes collide still get different links, and repeated lookups return the
        // same two links.
        Assert.NotEqual(quay, oldScan);
        Assert.Equal([quay, oldScan], [Link(host, "photos", Quay), Link(host, "photos", OldScan)]);
        // The second link loads the Old scan item, not Quay.
        Assert.Equal("Old scan", Load(host, oldScan)!.Name);
    }

    [Fact]
    public async Task AssetUrlIsTheGraphUrlOutsideEditModeAndThePermanentLinkInEditMode()
    {
        await using var host = await StartAsync("photos", "assets");
        var urls = host.Get<ContentUrlGeneratorEvents>();
        var photo = Link(host, "photos", Harbour);

        var outside = urls.GenerateUrl(photo, ContextMode.Default);
        var edit = urls.GenerateUrl(photo, ContextMode.Edit);
        var asset = urls.GenerateUrl(Link(host, "assets", RedCarAsset), ContextMode.Default);

        // Outside edit mode, a photo's URL is Graph's own URL, marked as an external shortcut and
        // cacheable.
        Assert.Equal(("https://cdn.example.com/harbour.jpg", RoutingState.Success, true, true), (outside.Context.Url.ToString(), outside.State, outside.IsExternalShortcut, outside.IsCacheable));
        // In edit mode it is the permanent link built from the key's GUID in N format.
        Assert.Equal(($"/link/{Guid.Parse(Harbour):N}.aspx", RoutingState.Success, false), (edit.Context.Url.ToString(), edit.State, edit.AppendTrailingSlash));
        // An asset of the sample source gets its Graph URL too, but it is not marked cacheable.
        Assert.Equal(("https://assets.example.com/images/red-car.jpg", false), (asset.Context.Url.ToString(), asset.IsCacheable));
    }

    [Fact]
    public async Task AssetUrlLeavesOtherContentAsItIs()
    {
        await using var host = await StartAsync("photos", "stores");
        var urls = host.Get<ContentUrlGeneratorEvents>();

        // A photo, a store and ordinary CMS content with id 5 all come back NotHandled and not as
        // external shortcuts.
        foreach (var link in new[] { Link(host, "photos", OldScan), Link(host, "stores", "wheel-world"), new ContentReference(5) })
        {
            var generated = urls.GenerateUrl(link, ContextMode.Default);
            Assert.Equal((RoutingState.NotHandled, false), (generated.State, generated.IsExternalShortcut));
        }
    }

    [Fact]
    public async Task ContentBindingImportResolvesTheIdOfGraphContentOnly()
    {
        await using var host = await StartAsync("assets", "articles");
        var extender = host.Services.GetServices<IContentBindingExtender>().Single();
        string? ExternalId(Guid guid) => extender.ResolveExternalId(new ContentBinding { ContentGuid = guid });
        var (gone, local) = (Guid.NewGuid(), Guid.NewGuid());
        // This maps a GUID to a Graph key that Graph has no item for.
        Link(host, "articles", gone.ToString());
        // This registers a permanent link for ordinary CMS content, which is not Graph content.
        host.Get<IPermanentLinkMapRegister>().Register(new PermanentLinkMap(local, new ContentReference(5)));

        // The import resolves the Graph _id, the same value seen on the loaded article.
        Assert.Equal("sample-article-1", ExternalId(Load(host, Link(host, "articles", RedCarArticle))!.ContentGuid));
        // No id is resolved for the mapped key with no item, for local content, or for an unknown
        // GUID.
        Assert.Null(ExternalId(gone));
        Assert.Null(ExternalId(local));
        Assert.Null(ExternalId(Guid.NewGuid()));
    }

    [Fact]
    public async Task WebhookForAnItemMakesTheNextLoadReadGraphAgain()
    {
        await using var host = await StartAsync("assets", "articles");
        var link = Link(host, "articles", RedCarArticle);
        Assert.Equal("Choosing a red car", Load(host, link)!.Name);
        host.WriteData("sample.json", host.ReadData("sample.json").Replace("Choosing a red car", "Choosing a blue car"));
        // The first load filled the cache, so the edit does not show yet.
        Assert.Equal("Choosing a red car", Load(host, link)!.Name);

        // A doc update names the item by its Graph key.
        await PostWebhookAsync(host, $$$"""{"type":{"subject":"doc","action":"updated"},"data":{"docId":"{{{RedCarArticle}}}"}}""");

        // Processing is queued behind the 202 answer, so the new name is polled for.
        await UntilAsync(() => Load(host, link)!.Name == "Choosing a blue car");
    }

    [Fact]
    public async Task BulkWebhookRefreshesKnownItemsAndSkipsUnknownIds()
    {
        await using var host = await StartAsync("stores");
        var link = Link(host, "stores", "wheel-world");
        Assert.Equal("Wheel World", Load(host, link)!.Name);
        host.WriteData("content.json", host.ReadData("content.json").Replace("Wheel World", "Wheel Palace"));

        // The bulk form lists key and action pairs. The unknown "nope" is skipped, and the
        // dispatcher logs nothing for it.
        await PostWebhookAsync(host, """{"type":{"subject":"bulk","action":"updated"},"data":{"items":{"nope":"updated","wheel-world":"updated"}}}""");

        await UntilAsync(() => Load(host, link)!.Name == "Wheel Palace");
        Assert.DoesNotContain(host.Logs.Entries, e => e.Category.EndsWith("GraphWebhookDispatcher"));
    }

    [Fact]
    public async Task WebhooksWithAnUnexpectedSubjectInvalidJsonOrAProcessorTimeoutAreLoggedLaterOnesStillProcessedAndAFullQueueAnswers429()
    {
        var processor = new SlowProcessor();
        // The slow processor is registered alongside the add-on's own processor.
        await using var host = await GraphTestHost.StartAsync(["default.json", "content.json"], configureServices: s => s.AddSingleton<IGraphWebhookProcessor>(processor));
        await host.SaveAsync(GraphTestHost.GraphSource("stores", "cmp", "Store", "code", "name"));
        var link = Link(host, "stores", "wheel-world");
        Assert.Equal("Wheel World", Load(host, link)!.Name);
        host.WriteData("content.json", host.ReadData("content.json").Replace("Wheel World", "Wheel Palace"));

        // A page subject is not handled; it is logged as a warning.
        await PostWebhookAsync(host, """{"type":{"subject":"page","action":"updated"},"data":{"docId":"wheel-world"}}""");
        // Truncated JSON is still answered with 202 and is logged later as an error.
        await PostWebhookAsync(host, """{"type":{"subject":"doc",""");
        // The processor throws on "timeout", which is logged as an error.
        await PostWebhookAsync(host, """{"type":{"subject":"doc","action":"updated"},"data":{"docId":"timeout"}}""");
        // "Doc" in different letter case is still handled; it adds no log entry and refreshes the
        // store.
        await PostWebhookAsync(host, """{"type":{"subject":"Doc","action":"updated"},"data":{"docId":"wheel-world"}}""");

        await UntilAsync(() => Load(host, link)!.Name == "Wheel Palace");
        // Exactly one warning and two errors are logged, in the order the notifications were
        // posted.
        Assert.Equal([LogLevel.Warning, LogLevel.Error, LogLevel.Error], host.Logs.Entries.Where(e => e.Category.EndsWith("GraphWebhookDispatcher")).Select(e => e.Level));
        Assert.True(host.Logs.Contains("unexpected subject 'page'"));

        // While the processor holds one notification, 100 more fill the queue and the next is refused.
        var statuses = new List<HttpStatusCode>();
        // The first post holds the processor, and the 101 fillers overrun the queue. Contains is
        // used below because the exact post that is refused depends on when "hold" leaves the
        // queue.
        foreach (var id in Enumerable.Range(0, 102).Select(i => i == 0 ? "hold" : "filler"))
        {
            statuses.Add(await SendWebhookAsync(host, $$$"""{"type":{"subject":"doc","action":"updated"},"data":{"docId":"{{{id}}}"}}"""));
        }

        // Releasing the held call lets the processor finish before the host is disposed.
        processor.Release.SetResult();
        Assert.Contains(HttpStatusCode.TooManyRequests, statuses);
        Assert.True(host.Logs.Contains("due to full buffer"));
    }

    /// <summary>
    /// Each named source is saved before the test runs, so its providers and id mappers exist.
    /// </summary>
    private static async Task<GraphTestHost> StartAsync(params string[] sources)
    {
        var host = await GraphTestHost.StartAsync(["default.json", "sample.json", "content.json"]);
        foreach (var key in sources)
        {
            // Any key not listed falls to the default case, which saves a Shelf source.
            await host.SaveAsync(key switch
            {
                "articles" => GraphTestHost.GraphSource(key, "sample", "Article", "_itemMetadata.key", "_itemMetadata.displayName"),
                "assets" => GraphTestHost.GraphSource(key, "sample", "Asset", "_itemMetadata.key", "_itemMetadata.displayName"),
                "photos" => GraphTestHost.GraphSource(key, "cmp", "Photo", "_itemMetadata.key", "_itemMetadata.displayName"),
                "stores" => GraphTestHost.GraphSource(key, "cmp", "Store", "code", "name"),
                _ => GraphTestHost.GraphSource(key, "cmp", "Shelf", "number", "label"),
            });
        }

        return host;
    }

    /// <summary>The content link of a Graph item, through the add-on's id mapping.</summary>
    private static ContentReference Link(GraphTestHost host, string sourceKey, string externalId) =>
        host.Get<GraphIdMapperRegistry>().Resolve(sourceKey, [externalId], true).Single().ContentLink;

    /// <summary>
    /// TryGet answers false for an item that is missing, and that becomes null here.
    /// </summary>
    private static IContent? Load(GraphTestHost host, ContentReference link) =>
        host.Get<IContentLoader>().TryGet<IContent>(link, null, out var content) ? content : null;

    /// <summary>The search provider of a source, found by its search area "graph/key/source/type".</summary>
    private static ISearchProvider Search(GraphTestHost host, string area) =>
        host.Get<SearchProviderRegistry>().List().Single(p => p.Area == area);

    /// <summary>
    /// Counts the Graph requests logged by the HTTP client. It is used to show that a search never
    /// reached Graph.
    /// </summary>
    private static int GraphQueries(GraphTestHost host) =>
        host.Logs.Entries.Count(e => e.Message.StartsWith("Sending HTTP request POST") && e.Message.Contains("/graphql"));

    /// <summary>
    /// The endpoint answers 202 before it processes the body, so even invalid bodies are expected
    /// to give Accepted.
    /// </summary>
    private static async Task PostWebhookAsync(GraphTestHost host, string body) =>
        Assert.Equal(HttpStatusCode.Accepted, await SendWebhookAsync(host, body));

    private static async Task<HttpStatusCode> SendWebhookAsync(GraphTestHost host, string body)
    {
        using var client = new HttpClient { BaseAddress = host.HostAddress };
        using var request = new HttpRequestMessage(HttpMethod.Post, "_cms/webhooks/graph") { Content = new StringContent(body) };
        // Without this header the endpoint would not accept the notification.
        request.Headers.Add("opti-webhook-api-key", GraphTestHost.WebhookApiKey);
        return (await client.SendAsync(request)).StatusCode;
    }

    /// <summary>
    /// A processor after the add-on's own: on the id "timeout" it fails as on a timeout of its own,
    /// and on "hold" it waits until released.
    /// </summary>
    private sealed class SlowProcessor : IGraphWebhookProcessor
    {
        /// <summary>
        /// Completing this ends the wait of the held call.
        /// </summary>
        public TaskCompletionSource Release { get; } = new();

        /// <summary>
        /// Only the first changed item's id is checked.
        /// </summary>
        public async Task ProcessAsync(IList<ItemChange> items, CancellationToken cancellationToken = default)
        {
            if (items[0].Id == "hold")
            {
                // The cancellation token lets host shutdown end the wait if Release is never set.
                await Release.Task.WaitAsync(cancellationToken);
            }

            if (items[0].Id == "timeout")
            {
                // HttpClient reports its own timeouts as TaskCanceledException, so this fails the
                // way a timed-out call would.
                throw new TaskCanceledException("The processor's own request timed out.");
            }
        }
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Checks every 50 ms and fails after 10 s.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "The condition did not hold within 10 s.");
            await Task.Delay(50);
        }
    }
}
