/*
 * Adds a sequence's items to an observable collection one by one, raising a separate change
 * notification for each.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox;

internal static class ObservableCollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> _collection, IEnumerable<T> _add) {
        foreach (T item in _add) {
            _collection.Add(item);
        }
    }
}
