/*
 * Stand-in for the CMS host, EPiServer.Security: access control entries and the access control list
 * that securable content keeps.
 */
namespace EPiServer.Security;

public enum AccessLevel { Read }

public enum SecurityEntityType { Role }

public static class EveryoneRole
{
    public const string RoleName = "Everyone";
}

public class AccessControlEntry(string name, AccessLevel access, SecurityEntityType entityType)
{
    public string Name { get; } = name;
    public AccessLevel Access { get; } = access;
    public SecurityEntityType EntityType { get; } = entityType;
}

/// <summary>The security descriptor of a content item: the entries added, in order.</summary>
public class ContentAccessControlList
{
    private readonly List<AccessControlEntry> _entries = [];

    public IReadOnlyList<AccessControlEntry> Entries => _entries.AsReadOnly();

    public void AddEntry(AccessControlEntry entry) => _entries.Add(entry);
}

public interface IContentSecurable
{
    ContentAccessControlList GetContentSecurityDescriptor();
}
