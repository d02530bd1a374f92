/*
 * Removes all items matching a predicate and reports how many were removed.
 */
using System.Collections.ObjectModel;

namespace VideoOS.Installation.Manager.Client.Common;

public static class ObservableCollectionExtension
{
    public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
    {
        // Matches are copied first, because removing during enumeration would throw.
        var items = coll.Where(condition).ToList();

        foreach (var item in items)
        {
            coll.Remove(item);
        }
        
        return items.Count;
    }
}
