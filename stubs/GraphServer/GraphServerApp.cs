/*
 * Stands in for the Graph service. Create builds a minimal-API app (127.0.0.1, settings Urls,
 * DataFolder, AppKey, Secret) that answers 401 to any request without the configured Basic
 * credentials and serves: GET api/content/v3/types?id=SOURCE, GET api/content/v3/sources,
 * POST graphql (errors come back with status 200), and GET/POST api/webhooks plus
 * DELETE api/webhooks/{id}, kept in memory. Tests can start it in-process through Create.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GraphQLParser.Exceptions;

namespace GraphServer;

public sealed record GraphRequest(string? Query, JsonElement? Variables, string? OperationName);

public static partial class GraphServerApp
{
    public static WebApplication Create(string[] args)
    {
        // The current directory is the content root when it holds the settings file (dotnet run
        // in the project folder); otherwise the app's own folder, where settings and data are copied.
        var explicitRoot = args.Any(a => a.Contains("contentRoot", StringComparison.OrdinalIgnoreCase));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = explicitRoot || File.Exists("appsettings.json") ? null : AppContext.BaseDirectory,
        });
        builder.Services.AddSingleton<WebhookStore>();
        var app = builder.Build();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("GraphServer");
        SourceCatalog Catalog() => SourceCatalog.Load(Path.GetFullPath(app.Configuration["DataFolder"] ?? "data", app.Environment.ContentRootPath));

        app.Use(async (context, next) =>
        {
            if (IsAuthorized(context.Request, app.Configuration))
            {
                await next(context);
                return;
            }

            logger.Unauthorized(context.Request.Method, context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"Graph\"";
        });

        app.MapGet("api/content/v3/types", (string? id) =>
        {
            if (string.IsNullOrEmpty(id))
            {
                return Results.BadRequest(new { message = "The query parameter 'id' is required." });
            }

            return Catalog().Find(id) is { } source
                ? Results.Json(new { contentTypes = source.Section("contentTypes"), propertyTypes = source.Section("propertyTypes") })
                : Results.NotFound(new { message = $"Unknown source '{id}'." });
        });

        app.MapGet("api/content/v3/sources", () => Results.Json(Catalog().Sources.Select(s => new
        {
            id = s.Id,
            label = Text(s.Root, "label"),
            description = Text(s.Root, "description"),
        })));

        app.MapPost("graphql", (GraphRequest request, bool? cache) =>
        {
            try
            {
                return Results.Json(new JsonObject { ["data"] = QueryRunner.Run(Catalog(), request.Query, request.Variables, request.OperationName) });
            }
            catch (Exception e) when (e is QueryException or GraphQLParserException)
            {
                logger.QueryFailed(e.Message);
                return Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = e.Message }) });
            }
        });

        // Webhook registrations live only in this process's memory through the singleton store, so
        // a restart loses them, unlike the hosted Graph service, which keeps them.
        app.MapGet("api/webhooks", (WebhookStore store) => Results.Json(store.List()));
        app.MapPost("api/webhooks", (JsonObject body, WebhookStore store) =>
        {
            var registration = store.Add(body);
            logger.WebhookCreated((string)registration["id"]!);
            return Results.Created($"/api/webhooks/{registration["id"]}", registration);
        });
        app.MapDelete("api/webhooks/{id}", (string id, WebhookStore store) =>
        {
            if (!store.Remove(id))
            {
                return Results.NotFound(new { message = $"Unknown webhook '{id}'." });
            }

            logger.WebhookDeleted(id);
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>Basic credentials must equal "AppKey:Secret"; with either setting empty nothing passes.</summary>
    private static bool IsAuthorized(HttpRequest request, IConfiguration configuration)
    {
        var (key, secret) = (configuration["AppKey"], configuration["Secret"]);
        var header = request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var bytes = new byte[header.Length];
        return Convert.TryFromBase64String(header[6..].Trim(), bytes, out var length)
            && Encoding.UTF8.GetString(bytes, 0, length) == $"{key}:{secret}";
    }

    private static string? Text(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    [LoggerMessage(LogLevel.Warning, "Refused {Method} {Path}: missing or wrong Basic credentials.")]
    private static partial void Unauthorized(this ILogger logger, string method, string path);

    [LoggerMessage(LogLevel.Information, "Query failed: {Reason}")]
    private static partial void QueryFailed(this ILogger logger, string reason);

    [LoggerMessage(LogLevel.Information, "Webhook {Id} registered.")]
    private static partial void WebhookCreated(this ILogger logger, string id);

    [LoggerMessage(LogLevel.Information, "Webhook {Id} removed.")]
    private static partial void WebhookDeleted(this ILogger logger, string id);
}

/// <summary>Webhook registrations in memory; each gets a new "id" when created.</summary>
public sealed class WebhookStore
{
    private readonly Lock _gate = new();
    private readonly List<JsonObject> _registrations = [];

    public JsonArray List()
    {
        lock (_gate)
        {
            return new JsonArray(_registrations.Select(r => (JsonNode)r.DeepClone()).ToArray());
        }
    }

    public JsonObject Add(JsonObject body)
    {
        var registration = new JsonObject { ["id"] = Guid.NewGuid().ToString("N") };
        foreach (var (name, value) in body.Where(p => p.Key != "id"))
        {
            registration[name] = value?.DeepClone();
        }

        lock (_gate)
        {
            _registrations.Add(registration);
            return (JsonObject)registration.DeepClone();
        }
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            return _registrations.RemoveAll(r => (string?)r["id"] == id) > 0;
        }
    }
}
