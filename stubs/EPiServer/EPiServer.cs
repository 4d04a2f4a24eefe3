/*
 * Stand-in for the CMS host, EPiServer: the content loader, which loads a link through the content
 * provider the link names, and the URL types Url and UrlBuilder.
 */
using System.Diagnostics.CodeAnalysis;
using EPiServer.Core;

namespace EPiServer;

public interface IContentLoader
{
    bool TryGet<T>(ContentReference? contentLink, LoaderOptions? settings, [MaybeNullWhen(false)] out T content) where T : IContentData;
}

/// <summary>The stand-in keeps no local content: a link without a known provider name loads nothing.</summary>
public class ContentLoader(IContentProviderManager contentProviderManager) : IContentLoader
{
    public bool TryGet<T>(ContentReference? contentLink, LoaderOptions? settings, [MaybeNullWhen(false)] out T content) where T : IContentData
    {
        content = default;
        var provider = string.IsNullOrEmpty(contentLink?.ProviderName) ? null : contentProviderManager.GetProvider(contentLink.ProviderName);
        var language = settings?.FirstOrDefault()?.Language;
        var loaded = provider?.Load(contentLink!, new LanguageSelector(language));
        if (loaded is null && language is not null)
            loaded = provider?.Load(contentLink!, LanguageSelector.MasterLanguage());
        if (loaded is not T typed)
            return false;
        content = typed;
        return true;
    }
}

public class Url(string url)
{
    public override string ToString() => url;
}

public class UrlBuilder(string url)
{
    public UrlBuilder(Uri uri) : this(uri.OriginalString) { }

    public override string ToString() => url;
}
