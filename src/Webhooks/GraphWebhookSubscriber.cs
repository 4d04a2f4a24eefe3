/*
 * Keeps the content index's callback registrations for this site in step with the CMS's external
 * content sources. Settings are checked first. A named HTTP client then lists the index's
 * registrations and keeps those whose URL starts with this site's callback address. After a
 * delete, those registrations are removed only once no graph source is left. After a save of a
 * graph source, they are replaced by one carrying the current API key unless all of them already
 * carry it. Any non-success HTTP status throws out of the handler.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.ContentSources;
using EPiServer.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentSources.GraphQuery;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal class GraphWebhookSubscriber(
    IContentSourceModelRepository contentSourceModelRepository,
    IHttpClientFactory httpClientFactory,
    IOptions<GraphWebhookOptions> webhookOptions,
    ILogger<GraphWebhookSubscriber> logger)
    : IEventSubscriber<ContentSourceEvent>
{
    /// <summary>
    /// Path relative to the named client's base address; listing and creating use it as is, and
    /// deleting appends the registration id.
    /// </summary>
    private const string GraphPath = "/api/webhooks";

    /// <summary>
    /// Camel-case names and omitted nulls shape the JSON body sent when a registration is created.
    /// </summary>
    private readonly JsonSerializerOptions _options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public async Task HandleAsync(
        ContentSourceEvent eventData,
        EventContext context,
        CancellationToken cancellationToken = default)
    {
        // Events received by broadcast are ignored, so the index is called once, by the instance
        // that raised the event.
        if (context.Broadcasted)
        {
            return;
        }

        var cmsHost = webhookOptions.Value.CmsHost;
        var apiKey = webhookOptions.Value.WebhookApiKey;

        if (string.IsNullOrWhiteSpace(cmsHost) || string.IsNullOrWhiteSpace(apiKey))
        {
            logger.MissingSetting();
            return;
        }

        // A value that parses as an absolute URI, such as one carrying a scheme, is rejected; a
        // bare host name fails to parse here and passes.
        if (Uri.TryCreate(cmsHost, UriKind.Absolute, out _))
        {
            logger.InvalidHostName(webhookOptions.Value.CmsHost!);
            return;
        }

        // Builds the callback address from https and the host; the leading slash makes the fixed
        // path replace any path on the base.
        if (!Uri.TryCreate(new Uri($"{Uri.UriSchemeHttps}://{cmsHost}"), "/_cms/webhooks/graph", out var cmsWebhookUri))
        {
            logger.InvalidHostName(webhookOptions.Value.CmsHost!);
            return;
        }

        var httpClient = httpClientFactory.CreateClient(GraphConstants.HttpClientName);


        if (eventData is ContentSourceDeletedEvent)
        {
            var graphContentSources = await contentSourceModelRepository.ListAsync(cancellationToken);
            // Other graph sources still use the registration, so it is kept while any remains.
            var hasGraphContentSource = graphContentSources.Any(m => "graph".Equals(m.Type, StringComparison.OrdinalIgnoreCase));

            if (!hasGraphContentSource)
            {
                var registrations = await GetRegistrationsAsync(httpClient, cancellationToken);
                // Case-insensitive prefix match on the callback address, so registrations for
                // other hosts are left alone.
                var filtered = registrations.Where(r => r.Request.Url.StartsWith(cmsWebhookUri.ToString(), StringComparison.OrdinalIgnoreCase));

                await DeleteExistingRegistrationsAsync(filtered.ToList(), httpClient, cancellationToken);
            }
        }
        else
        {
            var graphContent = await contentSourceModelRepository.GetAsync(eventData.Key, cancellationToken);

            if ("graph".Equals(graphContent?.Type, StringComparison.OrdinalIgnoreCase))
            {

                var registrations = await GetRegistrationsAsync(httpClient, cancellationToken);
                var cmsHostRegistrations = registrations.Where(r => r.Request.Url.StartsWith(cmsWebhookUri.ToString(), StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Nothing is sent when every matching registration already has the current key; an
                // empty list or a single stale key triggers a full replace.
                if (cmsHostRegistrations.Count == 0 || cmsHostRegistrations.Any(r => !apiKey.Equals(r.Request.Headers.ApiKey, StringComparison.Ordinal)))
                {
                    // Old entries go before the new one is posted, leaving at most one
                    // registration for this address.
                    await DeleteExistingRegistrationsAsync(cmsHostRegistrations, httpClient, cancellationToken);

                    var registration = new GraphWebhookRegistration();
                    registration.Request.Url = cmsWebhookUri.ToString();
                    registration.Request.Headers.ApiKey = apiKey;

                    var createRequest = new HttpRequestMessage(HttpMethod.Post, GraphPath)
                        { Content = JsonContent.Create(registration, options: _options) };

                    var createResponse = await httpClient.SendAsync(createRequest, cancellationToken);

                    createResponse.EnsureSuccessStatusCode();
                }
            }
        }
    }

    private async Task DeleteExistingRegistrationsAsync(List<GraphWebhookRegistration> registrations,
        HttpClient httpClient, CancellationToken cancellationToken)
    {
        foreach (var cmsHostRegistration in registrations)
        {
            var deleteRequest = new HttpRequestMessage(HttpMethod.Delete, GraphPath + $"/{cmsHostRegistration.Id}");
            var deleteResponse = await httpClient.SendAsync(deleteRequest, cancellationToken);

            deleteResponse.EnsureSuccessStatusCode();
        }
    }

    private async Task<IEnumerable<GraphWebhookRegistration>> GetRegistrationsAsync(HttpClient httpClient,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, GraphPath);
        var response = await httpClient.SendAsync(request, cancellationToken);

        response.EnsureSuccessStatusCode();

        var registrations = await response.Content.ReadFromJsonAsync<IEnumerable<GraphWebhookRegistration>>(cancellationToken);

        // A JSON null body becomes an empty sequence, so callers filter without a null check.
        return registrations ?? [];
    }
}
