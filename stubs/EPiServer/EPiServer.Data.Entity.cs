/*
 * Stand-in for the CMS host, EPiServer.Data.Entity: the read-only contract of content objects.
 */
namespace EPiServer.Data.Entity;

public interface IReadOnly
{
    bool IsReadOnly { get; }
    void MakeReadOnly();
}
