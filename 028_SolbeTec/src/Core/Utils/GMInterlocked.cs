using System;
using System.Collections.Immutable;

namespace SolbeTec.Core.Utils
{
    public static class GMInterlocked
    {


       

        /// <summary>
        /// Rebuilds the queue keeping items the predicate rejects, in their original order; the
        /// predicate may run more than once per item if another thread swaps the queue meanwhile.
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
            // Update retries on contention, so an add made concurrently by another thread is never
            // lost.
            ImmutableInterlocked.Update(ref theCollectionVariable, (originalList) =>
              {
                  return originalList.Add(newItem);
              });
        }

        public static void InsertAtStart<T>(ref ImmutableList<T> theCollectionVariable, T newItem)
        {
            ImmutableInterlocked.Update(ref theCollectionVariable, (originalList) =>
            {
                return originalList.Insert(0, newItem);
            });

        }

        /// <summary>
        /// Removes every item matching shouldRemove, not only the first.
        /// </summary>
        public static void RemoveWhere<T>(ref ImmutableList<T> theCollectionVariable, Predicate<T> shouldRemove)
        {
            ImmutableInterlocked.Update(ref theCollectionVariable, (originalList) =>
            {
                return originalList.RemoveAll(shouldRemove);
            });

        }


        


    }
}
