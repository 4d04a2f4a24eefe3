/*
 * The global contract end to end: the provisioning job provisions the contract sources Item,
 * AssetItem, ImageItem and ChangesetItem from the default Graph source (retrying until its types
 * appear, skipping ChangesetItem when it is missing, leaving a source saved under a contract key as
 * it is), graph sources whose Graph type extends the contract types get the contracts and their
 * Id and Name mappings (at save or when the job synchronizes them), and the Item source serves the
 * items of GUID-keyed graph sources as contract content.
 */
using System.ComponentModel.DataAnnotations;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using Dalnonix.Graph.Cms.ContentSources.Models;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentSources.Tests;

/// <summary>
/// Each test starts its own GraphTestHost over freshly copied data files and disposes it with await
/// using, so no data folder, log or model is shared between tests.
/// </summary>
public class GlobalContractTests
{
    /// <summary>
    /// Key and DisplayName are the Graph field paths the contract mappings use; a graph source
    /// saved without mappings gets exactly these as Id and Name, and mappings to other fields are
    /// refused.
    /// </summary>
    private const string Key = "_itemMetadata.key";
    private const string DisplayName = "_itemMetadata.displayName";
    /// <summary>
    /// Points at default.json in the output's data folder; the retry test writes its text over
    /// contract-pending.json so that a later attempt finds the contract types.
    /// </summary>
    private static readonly string FullDefault = Path.Combine(AppContext.BaseDirectory, "data", "default.json");

    [Fact]
    public async Task JobProvisionsTheFourContractSourcesWithTheirModelTypesBeforeReadiness()
    {
        // StartAsync waits up to 60 seconds for readiness, so the provisioned sources already
        // exist when the loop asserts on them.
        await using var host = await GraphTestHost.StartAsync(["default.json"]);

        foreach (var (key, name, modelType) in new[]
        {
            ("Item", "Item", typeof(ItemData)), ("AssetItem", "Asset Item", typeof(AssetItemData)),
            ("ImageItem", "Image Item", typeof(ImageItemData)), ("ChangesetItem", "Changeset Item", typeof(ChangesetItemData)),
        })
        {
            // A contract source has Type "globalcontract", and its content type is named
            // "globalcontract:_" plus the key, for example "globalcontract:_AssetItem".
            Assert.Equal("globalcontract", Model(host, key)?.Type);
            var contentType = host.Get<IContentTypeRepository>().Load("globalcontract:_" + key);
            // The pattern also makes contentType non-null for the next line; the key is the
            // failure message, so a failure names the source.
            Assert.True(contentType is { IsContract: true }, key);
            Assert.Equal(modelType, contentType.ModelType);
            Assert.True(host.Logs.Contains($"Provisioned content source {key} ({name})."), key);
        }
    }

    [Fact]
    public async Task JobSkipsChangesetItemWhenTheDefaultSourceLacksIt()
    {
        // contract-nochangeset.json comes from TestData; the default wait for readiness still
        // returns, so the missing ChangesetItem is skipped rather than retried until attempts run
        // out.
        await using var host = await GraphTestHost.StartAsync(["contract-nochangeset.json"]);

        Assert.NotNull(Model(host, "ImageItem"));
        Assert.Null(Model(host, "ChangesetItem"));
        Assert.True(host.Logs.Contains("Optional content source ChangesetItem (Changeset Item) is not supported by Graph; skipping."));
    }

    [Fact]
    public async Task JobRetriesUntilTheTypesAppearThenKeepsASourceSavedUnderItsKeyAndGivesEarlierGraphSourcesTheContract()
    {
        // With waitForReady false StartAsync returns before readiness, leaving room to change data
        // between attempts; 100 attempts 3 seconds apart outlast the 60-second readiness wait
        // below.
        await using var host = await GraphTestHost.StartAsync(["contract-pending.json", "sample.json"],
            job => (job.MaxAttempts, job.RetryDelay) = (100, TimeSpan.FromSeconds(3)), waitForReady: false);
        // The first attempt logs its delay as a TimeSpan, 00:00:03; waiting for that entry puts
        // the data rewrite and the save below inside that delay, before the second attempt.
        await WaitForLogAsync(host, "Graph source 'default' does not contain required global contract types yet. Attempt 1, waiting 00:00:03.");

        // A graph source saved under a contract key while the job waits for its next attempt,
        // before any contract type exists.
        host.WriteData("contract-pending.json", File.ReadAllText(FullDefault));
        // The save happens before any contract type exists, so the Asset type gets no contracts
        // yet.
        await host.SaveAsync(GraphTestHost.GraphSource("ChangesetItem", "sample", "Asset", Key, DisplayName));
        Assert.Empty(Contracts(host, "graph:Asset"));
        // Readiness completes once a later attempt succeeds against the rewritten data.
        await host.Get<IGraphGlobalContractReadiness>().WaitForReadyAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.True(host.Logs.Contains("Provisioned content source ImageItem (Image Item)."));
        // The job finds the source saved under the ChangesetItem key and leaves it as it is, so
        // its Type stays "graph".
        Assert.True(host.Logs.Contains("Content source already exists ChangesetItem (Changeset Item)."));
        Assert.Equal("graph", Model(host, "ChangesetItem")?.Type);
        // Once provisioning has run, the Asset type saved earlier also carries both contracts,
        // given to it by the job.
        Assert.Equal(["globalcontract:_AssetItem", "globalcontract:_Item"], Contracts(host, "graph:Asset"));
    }

    [Fact]
    public async Task ReadinessCompletesWhenTheJobRunsOutOfAttempts()
    {
        // StartAsync returns only once readiness has completed.
        await using var host = await GraphTestHost.StartAsync(["contract-pending.json"],
            job => (job.MaxAttempts, job.RetryDelay) = (2, TimeSpan.FromMilliseconds(10)));

        // A 10 ms delay prints as 00:00:00.0100000; only attempt 1 logs a wait, because after
        // attempt 2 of 2 the job gives up instead of waiting.
        Assert.True(host.Logs.Contains("Attempt 1, waiting 00:00:00.0100000."));
        Assert.False(host.Logs.Contains("Attempt 2,"));
        Assert.True(host.Logs.Contains("Graph source 'default' did not become ready after 2 attempts."));
        // Running out of attempts provisions nothing, not even Item.
        Assert.Null(Model(host, "Item"));
    }

    [Fact]
    public async Task GraphSourcesExtendingContractTypesGetTheContractsAndMappingsAndOtherMappingsAreRefused()
    {
        await using var host = await GraphTestHost.StartAsync(["default.json", "sample.json"]);

        // Mapping Name to another field fails validation, with the offending mapping named in the
        // exception's Data; the Id check below works the same way.
        var name = await Assert.ThrowsAsync<ValidationException>(() => host.SaveAsync(GraphTestHost.GraphSource("Named", "sample", "Article", Key, "title")));
        Assert.True(name.Data.Contains("propertyMappings.displayName"));
        var id = await Assert.ThrowsAsync<ValidationException>(() => host.SaveAsync(GraphTestHost.GraphSource("Keyed", "sample", "Article", "title", DisplayName)));
        Assert.True(id.Data.Contains("propertyMappings.key"));
        // Neither refused save leaves a model behind; the ?? checks both keys in one assertion.
        Assert.Null(Model(host, "Named") ?? Model(host, "Keyed"));

        // No mappings are given; SaveAsync returns the same instance it saved, so the mappings
        // filled in during the save are read from it.
        var article = await host.SaveAsync(new ContentSourceModel { Key = "Article", Type = "graph", SourceKey = "sample", SourceType = "Article" });
        Assert.Equal(Key, article.PropertyMappings["Id"]);
        Assert.Equal(DisplayName, article.PropertyMappings["Name"]);
        // Article gets only the Item contract, while Asset below gets both Item and AssetItem.
        Assert.Equal(["globalcontract:_Item"], Contracts(host, "graph:Article"));

        await host.SaveAsync(GraphTestHost.GraphSource("Asset", "sample", "Asset", Key, DisplayName));
        Assert.Equal(["globalcontract:_AssetItem", "globalcontract:_Item"], Contracts(host, "graph:Asset"));
    }

    [Fact]
    public async Task ItemSourceServesItemsOfGuidKeyedGraphSourcesAsContractContent()
    {
        await using var host = await GraphTestHost.StartAsync(["default.json", "sample.json"]);
        // The with expression copies the model and sets KeyFormat, so Graph keys of this source
        // are read as hyphenated GUIDs.
        await host.SaveAsync(GraphTestHost.GraphSource("Article", "sample", "Article", Key, DisplayName) with { KeyFormat = GuidFormat.DigitsWithHyphens });
        var guid = Guid.Parse("b6e0f3a2-91c4-4d7e-8a5b-0f2e6c9d1a47");
        // One key present in the sample data and one random GUID are resolved to content links for
        // the Article source.
        var links = host.Get<IGraphIdMapper>().Resolve("Article", [guid.ToString(), Guid.NewGuid().ToString()], true).Select(m => m.ContentLink).ToList();
        var itemProvider = host.Get<IContentProviderManager>().GetProvider("Item")!;

        // The Item provider loads the Article item as ItemData: its ContentGuid is the Graph key
        // and its Name comes from the display name mapping.
        var item = Assert.IsType<ItemData>(itemProvider.Load(links[0], LanguageSelector.MasterLanguage()));
        Assert.Equal(guid, item.ContentGuid);
        Assert.Equal("Choosing a red car", item.Name);
        Assert.Equal(host.Get<IContentTypeRepository>().Load("globalcontract:_Item")!.ID, item.ContentTypeID);
        // A GUID with no matching Graph item loads as null rather than throwing.
        Assert.Null(itemProvider.Load(links[1], LanguageSelector.MasterLanguage()));
    }

    /// <summary>
    /// The cast lets tests read Type and PropertyMappings; the tests expect null when no source is
    /// saved under the key.
    /// </summary>
    private static ContentSourceModel? Model(GraphTestHost host, string key) => (ContentSourceModel?)host.Get<IContentSourceRegistry>().GetModel(key);

    /// <summary>
    /// The ! assumes the content type exists; ordinal sorting makes the comparison with the
    /// expected lists independent of the order the contracts were added.
    /// </summary>
    private static List<string> Contracts(GraphTestHost host, string contentType) =>
        host.Get<IContentTypeRepository>().Load(contentType)!.Contracts.Select(c => c.Name).Order(StringComparer.Ordinal).ToList();

    private static async Task WaitForLogAsync(GraphTestHost host, string text)
    {
        // Polls every 20 ms; waited counts only the delays, not the time spent checking the logs.
        for (var waited = 0; !host.Logs.Contains(text); waited += 20)
        {
            // Fails after about 30 seconds and names the log entry that never appeared.
            Assert.True(waited < 30_000, $"No log entry '{text}'.");
            await Task.Delay(20);
        }
    }
}
