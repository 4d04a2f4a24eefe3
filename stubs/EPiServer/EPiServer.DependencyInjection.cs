/*
 * Stand-in for the CMS host, EPiServer.DependencyInjection: AddCmsHost registers the stand-in as the
 * host would, plus helpers for validators, event subscribers and forwards.
 */
using EPiServer.Construction;
using EPiServer.ContentBindings;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.Events;
using EPiServer.Framework.Cache;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Validation;
using EPiServer.Web;
using EPiServer.Web.Internal;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EPiServer.DependencyInjection;

public static class CmsHostServiceCollectionExtensions
{
    public static IServiceCollection AddCmsHost(this IServiceCollection services)
    {
        services.AddLogging();
        services.AddOptions<ContentOptions>();

        services.TryAddSingleton<ContentTypeRepository>();
        services.TryForward<ContentTypeRepository, IContentTypeRepository>();
        services.TryForward<ContentTypeRepository, IPropertyDefinitionRepository>();
        services.TryAddSingleton<IPropertyDefinitionTypeRepository, PropertyDefinitionTypeRepository>();
        services.TryAddSingleton<IBackingTypeResolver, BackingTypeResolver>();
        services.TryAddSingleton<IContentTypeBaseResolver, ContentTypeBaseResolver>();
        services.TryAddSingleton<IContentTypeModelRepository, ContentTypeModelRepository>();

        services.TryAddSingleton<ContentFactory>();
        services.TryForward<ContentFactory, IContentFactory>();
        services.TryForward<ContentFactory, IBlockPropertyFactory>();
        services.TryAddSingleton<IContentProviderManager, ContentProviderManager>();
        services.TryAddSingleton<IContentLoader, ContentLoader>();

        services.TryAddSingleton<IdentityMappingService>();
        services.TryAddSingleton<PermanentLinkMapper>();
        services.TryForward<PermanentLinkMapper, IPermanentLinkMapper>();
        services.TryForward<PermanentLinkMapper, IPermanentLinkMapRegister>();
        services.TryAddSingleton<IContentResolverRegistry, ContentResolverRegistry>();

        services.TryAddSingleton<ContentSourceModelStore>();
        services.TryForward<ContentSourceModelStore, IContentSourceRegistry>();
        services.TryForward<ContentSourceModelStore, IContentSourceModelRepository>();
        services.TryAddSingleton<IContextValidationService, ContextValidationService>();

        services.TryAddSingleton<SearchProviderRegistry>();
        services.TryAddSingleton<EditUrlResolver>();
        services.TryAddSingleton<UIDescriptorRegistry>();
        services.TryAddSingleton<ContentUrlGeneratorEvents>();
        services.TryForward<ContentUrlGeneratorEvents, IContentUrlGeneratorEvents>();
        services.TryAddSingleton<ISynchronizedObjectInstanceCache, SynchronizedObjectInstanceCache>();
        services.TryAddSingleton<IContentCacheKeyCreator, ContentCacheKeyCreator>();
        services.TryAddSingleton<IContentBindingImpactAnalyzer, ContentBindingImpactAnalyzer>();
        services.TryAddSingleton<IUrlSegmentGenerator, UrlSegmentGenerator>();
        return services;
    }

    public static IServiceCollection AddCmsValidator<T>(this IServiceCollection services) where T : class
    {
        var validatorInterfaces = typeof(T).GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IContextValidate<,>)).ToList();
        if (validatorInterfaces.Count == 0)
            throw new ArgumentException($"'{typeof(T)}' implements no IContextValidate<TInstance, TContext>.", nameof(T));
        services.TryAddEnumerable(validatorInterfaces.Select(i => ServiceDescriptor.Singleton(i, typeof(T))));
        return services;
    }

    public static IServiceCollection AddCmsEventSubscriber<TEvent, TSubscriber>(this IServiceCollection services)
        where TSubscriber : class, IEventSubscriber<TEvent>
    {
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber<TEvent>, TSubscriber>());
        return services;
    }

    /// <summary>Unless TForward is registered, resolves it as TService, with TService's lifetime (else singleton).</summary>
    public static IServiceCollection TryForward<TService, TForward>(this IServiceCollection services)
        where TService : class, TForward
        where TForward : class
    {
        var lifetime = services.LastOrDefault(d => d.ServiceType == typeof(TService))?.Lifetime ?? ServiceLifetime.Singleton;
        services.TryAdd(new ServiceDescriptor(typeof(TForward), sp => sp.GetRequiredService<TService>(), lifetime));
        return services;
    }
}
