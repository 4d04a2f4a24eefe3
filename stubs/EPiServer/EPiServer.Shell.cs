/*
 * Stand-in for the CMS host, EPiServer.Shell: the UI descriptor registry (type identifiers only).
 */
namespace EPiServer.Shell;

public class UIDescriptorRegistry
{
    public virtual IEnumerable<string> GetTypeIdentifiers(Type type) => [(type.FullName ?? type.Name).ToLowerInvariant()];
}
