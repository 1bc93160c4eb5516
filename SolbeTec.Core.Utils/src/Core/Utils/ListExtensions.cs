/*
 * Small collection helpers. Add skips null values. Find and FindIndex do a linear first-match
 * search over a ReadOnlyCollection; on no match they return default(T) and -1. ForEach runs an
 * action over any sequence, and GenerateArray fills an array from a factory.
 */
using System;
using System.Collections.ObjectModel;

namespace SolbeTec.Core.Utils{	
    public static class ListExtensions
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void AddXNull<T>(this System.Collections.Generic.ICollection<T> c, T val)
        {
            // When T is a non-nullable value type this test is always true, so every value is
            // added.
            if (val != null)
                c.Add(val);
        }

		 // Works on ReadOnlyCollections as well
		 public static int FindIndex<T>(this ReadOnlyCollection<T> _list, Func<T, bool> _test)
		 {
			for (int i=0; i<_list.Count; i++)
			{
				 if( (bool) _test(_list[i]) )
					 return i;
			}
			return -1;
		 }

		 // Works on ReadOnlyCollections as well
		 public static T Find<T>(this ReadOnlyCollection<T> _list, Func<T, bool> _test)
		 {
			 foreach(T _item in _list)
			 {
				 if( (bool) _test(_item) )
					 return _item;
			 }
			 return default(T);
		 }
		
		public static void ForEach<T>(this System.Collections.Generic.IEnumerable<T> ie, Action<T> action)
		{
			foreach (T i in ie)
			{
				action(i);
			}
		}

        public static T[] GenerateArray<T>(Func<T> generator, Int32 count)
        {
            // The generator runs once per element, so each slot can get a distinct object. A
            // negative count makes Enumerable.Repeat throw.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Repeat(generator, count), f => f()));
        }
    }
}
