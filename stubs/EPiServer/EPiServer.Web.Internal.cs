/*
 * Stand-in for the CMS host, EPiServer.Web.Internal: the register side of the permanent link store
 * (EPiServer.Web.PermanentLinkMapper).
 */
using EPiServer.Core;

namespace EPiServer.Web.Internal;

public interface IPermanentLinkMapRegister
{
    PermanentLinkMap? GetExisting(ContentReference contentReference);
    void Register(PermanentLinkMap permanentLinkMap);
    bool Exist(Guid guid);
}
