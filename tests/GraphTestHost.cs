/*
 * Starts what a test needs, as a user would run it: the Graph replacement on 127.0.0.1 over a data
 * folder of the test's own, and a web host that registers the CMS host stand-in and the add-on the
 * way the example does, configured to reach that Graph replacement. Log entries are kept so tests
 * can read what the add-on logged.
 */
using System.Collections.Concurrent;
using Dalnonix.Graph.Cms.ContentSources.DependencyInjection;
using Dalnonix.Graph.Cms.ContentSources.Internal;
using EPiServer.ContentSources;
using EPiServer.DependencyInjection;
using GraphServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentSources.Tests;

internal sealed class GraphTestHost : IAsyncDisposable
{
    public const string WebhookApiKey = "test-webhook-key";

    private readonly WebApplication _graph;
    private readonly WebApplication _host;

    private GraphTestHost(WebApplication graph, WebApplication host, string dataFolder, LogEntries logs)
    {
        _graph = graph;
        _host = host;
        DataFolder = dataFolder;
        Logs = logs;
    }

    public string DataFolder { get; }

    public LogEntries Logs { get; }

    public IServiceProvider Services => _host.Services;

    public Uri HostAddress => Address(_host);

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    /// <summary>
    /// Copies the named files of TestData (or of the Graph replacement's sample data) into a new
    /// data folder, starts the Graph replacement over it and the host against that, and waits
    /// until the global contract job has run. Returns before that wait when waitForReady is false.
    /// Settings are added to the host's configuration, and configureServices registers more services.
    /// </summary>
    public static async Task<GraphTestHost> StartAsync(string[] dataFiles, Action<GraphGlobalContractProvisioningJob>? configureJob = null, bool waitForReady = true, Dictionary<string, string?>? settings = null, Action<IServiceCollection>? configureServices = null)
    {
        var dataFolder = Directory.CreateTempSubdirectory("graph-data-").FullName;
        foreach (var file in dataFiles)
        {
            var testData = Path.Combine(AppContext.BaseDirectory, "TestData", file);
            File.Copy(File.Exists(testData) ? testData : Path.Combine(AppContext.BaseDirectory, "data", file), Path.Combine(dataFolder, file));
        }

        var graph = GraphServerApp.Create(["--Urls=http://127.0.0.1:0", $"--DataFolder={dataFolder}", "--AppKey=test-key", "--Secret=test-secret", "--Logging:LogLevel:Default=Warning"]);
        await graph.StartAsync();

        var logs = new LogEntries();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = dataFolder });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Urls"] = "http://127.0.0.1:0",
            ["Graph:GatewayAddress"] = Address(graph).ToString(),
            ["Graph:AppKey"] = "test-key",
            ["Graph:Secret"] = "test-secret",
            ["Platform:Graph:Callback:ApiKey"] = WebhookApiKey,
        });
        builder.Configuration.AddInMemoryCollection(settings ?? []);
        builder.Logging.ClearProviders().AddProvider(logs);
        builder.Services.AddCmsHost();
        builder.Services.AddGraphContentSources();
        configureServices?.Invoke(builder.Services);
        var host = builder.Build();
        host.MapControllers();
        configureJob?.Invoke(host.Services.GetRequiredService<GraphGlobalContractProvisioningJob>());
        await host.StartAsync();

        var testHost = new GraphTestHost(graph, host, dataFolder, logs);
        if (waitForReady)
        {
            await testHost.Get<IGraphGlobalContractReadiness>().WaitForReadyAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }

        return testHost;
    }

    /// <summary>
    /// Saves a content source in the host's model repository, as an administrator would.
    /// </summary>
    public async Task<ContentSourceModel> SaveAsync(ContentSourceModel model)
    {
        await Get<IContentSourceModelRepository>().SaveAsync(model, SkipContentSourceValidation.No);
        return model;
    }

    public static ContentSourceModel GraphSource(string key, string sourceKey, string sourceType, string id, string name) => new()
    {
        Key = key,
        Type = "graph",
        SourceKey = sourceKey,
        SourceType = sourceType,
        PropertyMappings = new Dictionary<string, string> { ["Id"] = id, ["Name"] = name },
    };

    public void WriteData(string file, string json) => File.WriteAllText(Path.Combine(DataFolder, file), json);

    public string ReadData(string file) => File.ReadAllText(Path.Combine(DataFolder, file));

    private static Uri Address(WebApplication app) =>
        new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        await _host.DisposeAsync();
        await _graph.StopAsync();
        await _graph.DisposeAsync();
        Directory.Delete(DataFolder, true);
    }
}

/// <summary>
/// Keeps every log entry the host writes, with its category, level, event id and message.
/// </summary>
internal sealed class LogEntries : ILoggerProvider
{
    public ConcurrentQueue<(string Category, LogLevel Level, EventId EventId, string Message)> Entries { get; } = new();

    public bool Contains(string text) => Entries.Any(e => e.Message.Contains(text, StringComparison.Ordinal));

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(LogEntries entries, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                entries.Entries.Enqueue((category, logLevel, eventId, formatter(state, exception)));
            }
        }
    }
}
