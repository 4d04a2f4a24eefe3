/*
 * Calls an async function on the input in consecutive pages of 100, awaiting each page before the
 * next one and concatenating the results in input order.
 */
namespace Dalnonix.Graph.Cms.ContentSources.GraphQuery;
internal static class BatchProcessor
{
    private const int PageSize = 100;

    public static async Task<List<TResult>> CallInBatchesAsync<TInput, TResult>(IList<TInput> input, Func<IEnumerable<TInput>, Task<IEnumerable<TResult>>> forEachBatch)
    {
        var resultSet = new List<TResult>();

        var pageIndex = 0;
        // With 250 items the loop calls forEachBatch three times, with 100, 100 and 50 items;
        // empty input makes no call and returns an empty list.
        while (pageIndex * PageSize < input.Count)
        {
            var items = input.Skip(pageIndex * PageSize).Take(PageSize);
            resultSet.AddRange(await forEachBatch(items));
            pageIndex++;
        }
        return resultSet;
    }
}
