/*
 * Adds each item of a sequence to an ObservableCollection in turn, so one CollectionChanged event
 * fires per item, in order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox
{
    internal static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> _collection, IEnumerable<T> _add)
        {
            foreach (T t in _add) _collection.Add(t);
        }
    }
}
