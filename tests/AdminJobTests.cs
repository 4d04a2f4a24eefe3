/*
 * The admin jobs, end to end through the host's services with the add-on registered, against the
 * Graph replacement serving TestData/admin.json (source "shop"): listing sources, reading a source's
 * schema, saving a source (its content type, re-saves that prune and rebuild sibling sources, and
 * refusals that save nothing), the registrations a saved source gets and loses, and the validation
 * of its key format and of its content type's GUID and name.
 */
using System.ComponentModel.DataAnnotations;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery.Internal;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Shell.Search;

namespace Dalnonix.Graph.Cms.ContentSources.Tests;

/// <summary>
/// Each test starts its own host over default.json and admin.json, resolves the add-on's services
/// from it and compares what they return or store with hard-coded expectations. The Product and
/// Service helpers build source models. Saves that depend on each other come in order: Service is
/// saved after Product so that its reference can find the Product type. AssertRefusedAsync captures
/// the content type before the save so that it can tell by reference whether a refused save
/// replaced it. The helpers that look up a content type or a search provider return null when there
/// is none, so their results can be used in both the save checks and the delete checks.
/// </summary>
public class AdminJobTests
{
    [Fact]
    public async Task ListSourcesReturnsTheSourcesOfTheDataFolder()
    {
        await using var host = await StartAsync();

        var sources = await UIProvider(host).ListSourcesAsync();

        // Both data files give a source, and Order() sorts the ids so that the check does not
        // depend on the provider's own order.
        Assert.Equal(["default", "shop"], sources.Select(s => s.Id).Order());
        var shop = Assert.Single(sources, s => s.Id == "shop");
        Assert.Equal(("Shop", "Products and services for the admin job tests."), (shop.Label, shop.Description));
    }

    [Fact]
    public async Task SchemaHoldsContentTypesWithBasesInlinedAndPropertyTypesAndAnUnknownSourceThrows()
    {
        await using var host = await StartAsync();

        var schema = await UIProvider(host).GetSourceSchemaAsync("shop");

        // Single fails if the schema lists Product more than once, so this also checks that types
        // are not repeated.
        var product = Assert.Single(schema.ContentTypes, t => t.Key == "Product");
        Assert.Equal(("A thing to buy.", false), (product.Description, product.Abstract));
        // The bases are listed nearest first, and each base object carries its own bases: Base
        // lists _Item again one level down.
        Assert.Equal(["Base", "_Item"], product.BaseTypes.Select(b => b.Key));
        var @base = product.BaseTypes.First();
        Assert.Equal(["_Item"], @base.BaseTypes.Select(b => b.Key));
        Assert.Contains(@base.Properties, p => p.Name == "price" && p.Type.Type == "Float");
        // The maker property refers to the Maker property type, is indexed and is not searchable.
        Assert.Contains(product.Properties, p => p.Name == "maker" && p.Type.Type == "Maker" && p.Index && !p.Searchable);
        Assert.Contains(schema.PropertyTypes, t => t.Key == "Maker" && t.Properties.Single().Name == "name");
        // An unknown source id throws rather than returning an empty schema.
        await Assert.ThrowsAsync<ContentSourceNotFoundException>(() => UIProvider(host).GetSourceSchemaAsync("nowhere"));

        // Types that list each other as bases, each naming a contract base in other letter case.
        host.WriteData("loop.json", """
            { "id": "loop", "contentTypes": {
              "Egg": { "contentType": ["Hen", "_item"], "properties": { "shell": { "type": "String" } } },
              "Hen": { "contentType": ["Egg", "_item"], "properties": { "wing": { "type": "String" } } } } }
            """);
        // The schema call has to finish even though Egg and Hen name each other as bases.
        var egg = Assert.Single((await UIProvider(host).GetSourceSchemaAsync("loop")).ContentTypes, t => t.Key == "Egg");
        Assert.Contains("Hen", egg.BaseTypes.Select(b => b.Key));
        // Egg gets Hen's wing and the contract's _itemMetadata. The lower-case "_item" still
        // resolves to the contract base.
        Assert.Equal(["_itemMetadata", "shell", "wing"], egg.Properties.Select(p => p.Name).Order());

        // Lookups of two sources at once, both extending the cached _Item, each get its properties.
        var introspector = host.Get<ITypeIntrospector>();
        // Both sources are looked up in parallel, and then each result is read 1000 times on its
        // own thread. Every read must still see _itemMetadata on Base and Egg while the shared
        // _Item entry is in use from two sources.
        var sources = await Task.WhenAll(new[] { "shop", "loop" }.Select(s => introspector.GetContentTypesAsync(s)));
        await Task.WhenAll(sources.Select(types => Task.Run(() =>
        {
            for (var i = 0; i < 1000; i++)
            {
                Assert.All(types.Where(t => t.Name is "Base" or "Egg"), t => Assert.Contains("_itemMetadata", t.Properties.Keys));
            }
        })));
    }

    [Fact]
    public async Task SavingASourceCreatesItsContentTypeWithPropertiesBlocksReferencesAndContract()
    {
        await using var host = await StartAsync();

        // The saved model comes back with the GUID of the content type that was created for it.
        var model = await host.SaveAsync(Product("products"));

        var type = ContentType(host, "graph:Product")!;
        Assert.Equal(model.ContentTypeGuid, type.GUID);
        // The key is the property name and the value is the CMS property type, with "[]" added for
        // list-kind definitions. Scalar Graph fields and their list forms map to the same CMS
        // type.
        Assert.Equal(new Dictionary<string, string>
        {
            ["_id"] = "PropertyString", ["_itemMetadata"] = "PropertyBlock", ["sku"] = "PropertyString", ["price"] = "PropertyFloatNumber",
            ["count"] = "PropertyNumber", ["inStock"] = "PropertyBoolean", ["released"] = "PropertyDate", ["launchDay"] = "PropertyDate",
            ["specs"] = "PropertyJsonString", ["tags"] = "PropertyString[]", ["sizes"] = "PropertyNumber[]", ["weights"] = "PropertyFloatNumber[]",
            ["options"] = "PropertyBoolean[]", ["restocks"] = "PropertyDate[]", ["saleDays"] = "PropertyDate[]", ["notes"] = "PropertyJsonString[]",
            ["maker"] = "PropertyBlock", ["photo"] = "PropertyContentReference",
        }, type.PropertyDefinitions.ToDictionary(p => p.Name, p => p.Type.DefinitionType.Name + (p.Kind == PropertyDefinitionKind.List ? "[]" : "")));
        Assert.True(Property(type, "_id").Required);
        // A block property points at a generated block type that has the same graph: prefix as the
        // source type.
        Assert.Equal("graph:Maker", Property(type, "maker").ItemTypeReference?.Name);
        Assert.Equal(ContentTypeBase.Block, ContentType(host, "graph:Maker")!.Base);
        Assert.Equal(["name"], ContentType(host, "graph:Maker")!.PropertyDefinitions.Select(p => p.Name));
        // Asset references point at the global contract type, not at a type of this source.
        Assert.Equal("globalcontract:_AssetItem", Property(type, "photo").ItemTypeReference?.Name);
        Assert.Contains(type.Contracts, c => c.Name == "globalcontract:_Item");
        // Service is saved after Product, so its related property can refer to the content type
        // that already exists.
        await host.SaveAsync(Service());
        Assert.Equal("graph:Product", Property(ContentType(host, "graph:Service")!, "related").ItemTypeReference?.Name);
    }

    [Fact]
    public async Task SavingAgainRemovesPropertiesGraphDroppedFromTypeAndBlocksAndRebuildsSourcesSharingABaseType()
    {
        await using var host = await StartAsync();
        await host.SaveAsync(Product("products"));
        await host.SaveAsync(Service());
        // The catalog reads the data folder again on every request, so this rewrite renames price,
        // count and name, including Maker's name, for the next save.
        host.WriteData("admin.json", host.ReadData("admin.json").Replace("\"price\"", "\"cost\"").Replace("\"count\"", "\"amount\"").Replace("\"name\"", "\"country\""));

        // Only Product is saved again.
        await host.SaveAsync(Product("products"));

        var product = ContentType(host, "graph:Product")!.PropertyDefinitions.Select(p => p.Name).ToList();
        var service = ContentType(host, "graph:Service")!.PropertyDefinitions.Select(p => p.Name).ToList();
        Assert.Superset(new HashSet<string> { "sku", "cost", "amount" }, product.ToHashSet());
        Assert.DoesNotContain("price", product);
        Assert.DoesNotContain("count", product);
        // Service shares Base with Product, so it is rebuilt as well: it gets cost and loses price
        // without being saved itself.
        Assert.Superset(new HashSet<string> { "sku", "cost", "hours" }, service.ToHashSet());
        Assert.DoesNotContain("price", service);
        // The Maker block is pruned to the renamed field alone.
        Assert.Equal(["country"], ContentType(host, "graph:Maker")!.PropertyDefinitions.Select(p => p.Name));
    }

    [Fact]
    public async Task SavingIsRefusedNamingTheFieldAndSavesNothingUnlessReferenceChecksAreSkipped()
    {
        await using var host = await StartAsync();

        // A mapping path that does not exist is refused, and the path itself is the key in the
        // exception's Data.
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("notes", "shop", "Note", "code", "nope"), "nope");
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("notes", "shop", "Note", "code", "info.nope"), "info.nope");
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("broken", "shop", "Broken", "code", "code"), "link");
        // A valid Note source is saved before the Memo check.
        await host.SaveAsync(GraphTestHost.GraphSource("notes", "shop", "Note", "code", "title"));
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("memos", "shop", "Memo", "code", "code"), "about");
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("lost", "nowhere", "Counter", "num", "label"), "SourceKey");
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("lost", "shop", "Nothing", "code", "title"), "SourceType");
        // This keeps Product but replaces its whole mapping dictionary; the refusal names
        // propertyMappings.key.
        await AssertRefusedAsync(host, Product("products") with { PropertyMappings = new Dictionary<string, string> { ["Id"] = "sku", ["Name"] = "_itemMetadata.displayName" } }, "propertyMappings.key");

        // Calling the repository directly with SkipContentSourceValidation.References stores the
        // source that was refused above. The content type is then built without the link property
        // that failed the check.
        await host.Get<IContentSourceModelRepository>().SaveAsync(GraphTestHost.GraphSource("broken", "shop", "Broken", "code", "code"), SkipContentSourceValidation.References);
        Assert.DoesNotContain(ContentType(host, "graph:Broken")!.PropertyDefinitions, p => p.Name == "link");
    }

    [Fact]
    public async Task SavedSourceHasItsProvidersAndIdMapperUntilDeletedWhichAlsoDeletesItsMappings()
    {
        await using var host = await StartAsync();
        await host.SaveAsync(GraphTestHost.GraphSource("notes", "shop", "Note", "code", "title"));

        Assert.NotNull(host.Get<IContentProviderManager>().GetProvider("notes"));
        // The search finds two notes.
        Assert.Equal(2, SearchProvider(host, "notes")!.Search(new Query { SearchQuery = "note" }).Count());
        // After the search there is one identity mapping for each of the two hits.
        Assert.Equal(2, host.Get<IdentityMappingService>().List("notes").Count());
        // With false, Resolve is asked for n-1 and returns exactly one entry.
        Assert.Single(host.Get<GraphIdMapperRegistry>().Resolve("notes", ["n-1"], false));

        await host.Get<IContentSourceModelRepository>().DeleteAsync("notes");

        Assert.Null(host.Get<IContentProviderManager>().GetProvider("notes"));
        Assert.Null(SearchProvider(host, "notes"));
        // Once the source is deleted, the id mapper throws for its key instead of returning
        // nothing.
        Assert.Throws<InvalidOperationException>(() => host.Get<GraphIdMapperRegistry>().Resolve("notes", ["n-1"], false));
        Assert.Empty(host.Get<IdentityMappingService>().List("notes"));
    }

    [Fact]
    public async Task SavingAgainKeepsOneSetOfRegistrationsAndTheMappingsAndDeletingLeavesOtherSourcesAlone()
    {
        await using var host = await StartAsync();
        await host.SaveAsync(GraphTestHost.GraphSource("notes", "shop", "Note", "code", "title"));
        await host.SaveAsync(GraphTestHost.GraphSource("counters", "shop", "Counter", "num", "label"));
        // The results are discarded; the search only runs so that the notes' identity mappings
        // exist before the re-save.
        _ = SearchProvider(host, "notes")!.Search(new Query { SearchQuery = "note" }).ToList();
        Assert.Single(SearchProvider(host, "counters")!.Search(new Query { SearchQuery = "counter" }));
        // The GUIDs are kept in order so that the re-save can be checked for keeping the same
        // mappings.
        var mappings = host.Get<IdentityMappingService>().List("notes").Select(m => m.ContentGuid).ToList();

        await host.SaveAsync(GraphTestHost.GraphSource("notes", "shop", "Note", "code", "title"));

        // The re-save must replace the search provider, not add a second one for the same key.
        Assert.Single(host.Get<SearchProviderRegistry>().List().OfType<GraphSearchProvider>(), p => p.Key == "notes");
        // The mappings keep their content GUIDs, so links to notes stay the same across saves.
        Assert.Equal(mappings, host.Get<IdentityMappingService>().List("notes").Select(m => m.ContentGuid));
        Assert.Single(host.Get<GraphIdMapperRegistry>().Resolve("notes", ["n-1"], false));

        await host.Get<IContentSourceModelRepository>().DeleteAsync("notes");

        // Deleting notes leaves every registration of counters in place.
        Assert.NotNull(host.Get<IContentProviderManager>().GetProvider("counters"));
        Assert.NotNull(SearchProvider(host, "counters"));
        Assert.Single(host.Get<IdentityMappingService>().List("counters"));
        Assert.Single(host.Get<GraphIdMapperRegistry>().Resolve("counters", ["1"], false));
    }

    [Fact]
    public async Task KeyFormatIsDetectedFromGraphsFirstItemNotingUpperCase()
    {
        await using var host = await StartAsync();

        var products = await host.SaveAsync(Product("products"));
        var services = await host.SaveAsync(Service());

        // Product keys in admin.json are upper-case GUIDs with hyphens, so the detected format
        // records upper case. Service keys give the plain hyphenated format.
        Assert.Equal(GuidFormat.DigitsWithHyphens with { IsUpperCase = true }, products.KeyFormat);
        Assert.Equal(GuidFormat.DigitsWithHyphens, services.KeyFormat);
    }

    [Fact]
    public async Task ValidationRefusesWrongKeyFormatsComplexIdsAndAContentTypeOfAnotherSource()
    {
        await using var host = await StartAsync();

        // A format that differs from the one detected in Graph's data is refused.
        await AssertRefusedAsync(host, Product("products") with { KeyFormat = GuidFormat.Digits }, "KeyFormat");
        // Counter keys are not GUIDs, so any GUID format is refused for them.
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("counters", "shop", "Counter", "num", "label") with { KeyFormat = GuidFormat.DigitsWithHyphens }, "KeyFormat");
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("drafts", "shop", "Draft", "code", "code"), "KeyFormat");
        // Mapping the id to info, which is not a plain value, is refused under
        // PropertyMappings.Id.
        await AssertRefusedAsync(host, GraphTestHost.GraphSource("notes", "shop", "Note", "info", "title"), "PropertyMappings.Id");
        var products = await host.SaveAsync(Product("products"));
        // A second source of the same Graph type would produce the same content type name. It is
        // refused naming SourceType, without also blaming the GUID.
        var sameName = await AssertRefusedAsync(host, Product("other"), "SourceType");
        Assert.False(sameName.Data.Contains("ContentTypeGuid"));
        // Reusing the GUID of the content type that products owns is refused on its own account.
        await AssertRefusedAsync(host, Product("other") with { ContentTypeGuid = products.ContentTypeGuid }, "ContentTypeGuid");
        // Of all the models tried, only products was stored.
        Assert.Equal(["products"], host.Get<IContentSourceRegistry>().ListModel(ListContentSourceModelOptions.Default).Where(m => m.Type == "graph").Select(m => m.Key));
    }

    private static Task<GraphTestHost> StartAsync() => GraphTestHost.StartAsync(["default.json", "admin.json"]);

    /// <summary>
    /// Exactly one content source provider supports "graph", and it also implements the UI provider
    /// interface.
    /// </summary>
    private static IContentSourceUIProvider UIProvider(GraphTestHost host) =>
        (IContentSourceUIProvider)host.Get<IEnumerable<IContentSourceProvider>>().Single(p => p.SupportedType == "graph");

    /// <summary>
    /// The key is a parameter so that tests can save a second model for the same Graph type.
    /// </summary>
    private static ContentSourceModel Product(string key) =>
        GraphTestHost.GraphSource(key, "shop", "Product", "_itemMetadata.key", "_itemMetadata.displayName");

    private static ContentSourceModel Service() =>
        GraphTestHost.GraphSource("services", "shop", "Service", "_itemMetadata.key", "_itemMetadata.displayName");

    /// <summary>
    /// Returns null when no content type has that name, such as graph:Product before anything is
    /// saved.
    /// </summary>
    private static ContentType? ContentType(GraphTestHost host, string name) => host.Get<IContentTypeRepository>().Load(name);

    private static PropertyDefinition Property(ContentType type, string name) => type.PropertyDefinitions.Single(p => p.Name == name);

    /// <summary>
    /// SingleOrDefault throws if two providers share a key, which doubles as a check against
    /// duplicate registrations.
    /// </summary>
    private static GraphSearchProvider? SearchProvider(GraphTestHost host, string key) =>
        host.Get<SearchProviderRegistry>().List().OfType<GraphSearchProvider>().SingleOrDefault(p => p.Key == key);

    /// <summary>
    /// Saves the model, expects a ValidationException naming the field, and checks that neither the
    /// model nor its content type was stored (the repository hands out the instance it holds).
    /// </summary>
    private static async Task<ValidationException> AssertRefusedAsync(GraphTestHost host, ContentSourceModel model, string field)
    {
        var before = ContentType(host, model.GenerateContentTypeName());
        var refused = await Assert.ThrowsAsync<ValidationException>(() => host.SaveAsync(model));
        // On failure, the message lists the keys that were present so the wrong field is easy to
        // see.
        Assert.True(refused.Data.Contains(field), $"'{field}' not in [{string.Join(", ", refused.Data.Keys.Cast<object>())}]: {refused.Message}");
        // The model key must not be stored after the refusal.
        Assert.Null(host.Get<IContentSourceRegistry>().GetModel(model.Key));
        Assert.Same(before, ContentType(host, model.GenerateContentTypeName()));
        return refused;
    }
}
