/*
 * List helpers: take a snapshot and empty the list, or remove an item only when present.
 */
namespace Twitter.Helper.Extensions;

public static class ListExtension
{
    public static IEnumerable<T> GetAndClear<T>(this List<T> list)
    {
        // The array copy is taken before Clear, so the returned items survive emptying the list.
        var array = list.ToArray();
        list.Clear();
        return array;
    }

    public static void RemoveContains<T>(this List<T> list, T item)
    {
        if  (list.Contains(item)) list.Remove(item);
    }
}
