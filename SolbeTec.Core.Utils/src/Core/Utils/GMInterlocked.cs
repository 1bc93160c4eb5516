/*
 * Changes a collection held in a shared field without locks. Each helper reads the current value,
 * builds a changed copy and swaps it in, retrying if another thread swapped first. The
 * ImmutableQueue and ImmutableList overloads rely on ImmutableInterlocked.Update. The
 * ReadOnlyCollection overloads use the private Update loop, which copies into a List, applies the
 * change and stores null when nothing is left. A change delegate, and any predicate inside it, can
 * run several times for one call.
 */
using System;
using System.Collections.Immutable;

namespace SolbeTec.Core.Utils
{
    public static class GMInterlocked
    {


       

        /// <summary>
        /// Rebuilds the queue from empty, keeping only elements for which predicate is false, in
        /// their original order; on retry the predicate runs again over the newer queue.
        /// </summary>
        public static void RemoveElements<T>(ref ImmutableQueue<T> m_listeners, Predicate<T> predicate)
        {
           

            ImmutableInterlocked.Update(ref m_listeners, (oldQueue) =>
            {
                ImmutableQueue<T> newListeners = ImmutableQueue<T>.Empty;
                foreach (var listener in oldQueue)
                {
                    if (!predicate(listener))
                        newListeners = newListeners.Enqueue(listener);
                }

                return newListeners;
            });
        }


        




        public static void InsertAtEnd<T>(ref ImmutableList<T> theCollectionVariable, T newItem)
        {
            ImmutableInterlocked.Update(ref theCollectionVariable, (originalList) =>
              {
                  return originalList.Add(newItem);
              });
        }

        public static void InsertAtStart<T>(ref ImmutableList<T> theCollectionVariable, T newItem)
        {
            ImmutableInterlocked.Update(ref theCollectionVariable, (originalList) =>
            {
                // Index 0 puts the new item first, ahead of all existing items.
                return originalList.Insert(0, newItem);
            });

        }

        public static void RemoveWhere<T>(ref ImmutableList<T> theCollectionVariable, Predicate<T> shouldRemove)
        {
            ImmutableInterlocked.Update(ref theCollectionVariable, (originalList) =>
            {
                // RemoveAll returns a new list; the original snapshot stays untouched for readers
                // still holding it.
                return originalList.RemoveAll(shouldRemove);
            });

        }


        



        /// <summary>
        /// The same operations on a read-only list that is null when empty (as weak events keep
        /// their listeners); a change builds a new list and swaps it in, retrying on contention.
        /// </summary>
        public static void InsertAtEnd<T>(ref System.Collections.ObjectModel.ReadOnlyCollection<T> theCollectionVariable, T newItem)
        {
            Update(ref theCollectionVariable, list => list.Add(newItem));
        }

        public static void InsertAtStart<T>(ref System.Collections.ObjectModel.ReadOnlyCollection<T> theCollectionVariable, T newItem)
        {
            Update(ref theCollectionVariable, list => list.Insert(0, newItem));
        }

        public static void RemoveWhere<T>(ref System.Collections.ObjectModel.ReadOnlyCollection<T> theCollectionVariable, Predicate<T> shouldRemove)
        {
            Update(ref theCollectionVariable, list => list.RemoveAll(shouldRemove));
        }

        /// <summary>
        /// Retry loop shared by the ReadOnlyCollection overloads; change must only touch the fresh
        /// list it is given.
        /// </summary>
        private static void Update<T>(ref System.Collections.ObjectModel.ReadOnlyCollection<T> location, Action<System.Collections.Generic.List<T>> change)
        {
            while (true)
            {
                var original = System.Threading.Volatile.Read(ref location);
                // Null means empty, so a fresh list is started; otherwise the items are copied so
                // readers of the old collection never see it change.
                var list = original == null ? new System.Collections.Generic.List<T>() : new System.Collections.Generic.List<T>(original);
                change(list);
                // An emptied result is stored as null, not an empty collection; for example,
                // removing the last item resets the field to null.
                var updated = list.Count == 0 ? null : list.AsReadOnly();
                // CompareExchange compares references, so it succeeds only if the field still
                // holds the snapshot read above; otherwise the change is redone on the newer
                // value.
                if (ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref location, updated, original), original))
                    return;
            }
        }
    }
}
