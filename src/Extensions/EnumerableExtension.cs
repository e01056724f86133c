/*
 * Awaits a task yielding a sequence and materializes the result as a list.
 */
namespace Twitter.Helper.Extensions;

public static class EnumerableExtension
{
    public static async Task<List<T>> ToListAsync<T>(this Task<IEnumerable<T>> task) => (await task).ToList();
}
