/*
 * Binds the webhook body by deserializing the raw request stream directly into GraphWebhookData.
 * Malformed JSON records a model error and a failed result instead of throwing.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.ContentSources.Webhooks;

internal class GraphWebhookModelBinder : IModelBinder
{
    public async Task BindModelAsync(ModelBindingContext bindingContext)
    {
        if (!bindingContext.HttpContext.Request.Body.CanRead)
        {
            bindingContext.Result = ModelBindingResult.Failed();
            return;
        }

        try
        {
            // Default serializer options are used, so property names must match the
            // JsonPropertyName spellings exactly, including case.
            var value = await JsonSerializer.DeserializeAsync<GraphWebhookData>(bindingContext.HttpContext.Request.Body);
            bindingContext.Result = ModelBindingResult.Success(value);
        }
        catch (JsonException)
        {
            bindingContext.ModelState.AddModelError(bindingContext.ModelName, "Invalid JSON format.");
            bindingContext.Result = ModelBindingResult.Failed();
        }
    }
}
