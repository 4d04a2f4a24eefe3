/*
 * Does the host's part for the add-on: registers the CMS host stand-in's services and the add-on,
 * maps the add-on's controllers and runs, so every hosted service that the add-on registers starts.
 * Once the host has started, it logs the hosted services that run.
 */
using Dalnonix.Graph.Cms.ContentSources.DependencyInjection;
using EPiServer.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCmsHost();
builder.Services.AddGraphContentSources();

var app = builder.Build();
app.MapControllers();
app.Lifetime.ApplicationStarted.Register(() =>
{
    foreach (var hostedService in app.Services.GetServices<IHostedService>())
    {
        app.Logger.HostedServiceRunning(hostedService.GetType().Name);
    }
});
app.Run();

internal static partial class ExampleLoggerExtensions
{
    [LoggerMessage(Level = LogLevel.Information, Message = "Hosted service running: {HostedService}.")]
    public static partial void HostedServiceRunning(this ILogger logger, string hostedService);
}
