/*
 * Stand-in for the CMS host, EPiServer.Filters: the child sort order of pages.
 */
namespace EPiServer.Filters;

public enum FilterSortOrder { None }
