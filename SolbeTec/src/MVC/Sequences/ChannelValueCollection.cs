/*
 * Dictionary from channel number to keyframe payload, with a deep Clone that clones every value
 * and a Merge that lets another collection's entries win.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC.Sequences
{
	public class ChannelValueCollection<T> : Dictionary<int, T> where T: IKeyframeData
	{
		public ChannelValueCollection() : base() { }
		public ChannelValueCollection(int size) : base(size) { }
		public ChannelValueCollection(int channel, T item)
		{
			this[channel] = item;
		}
		/// <summary>
		/// Shallow copy: the new entries point at the same payload objects, and a null source gives
		/// an empty collection.
		/// </summary>
		public ChannelValueCollection(ChannelValueCollection<T> _channels)
		{
			if (_channels == null) return;
			foreach (KeyValuePair<int, T> kvp in _channels)
			{
				this[kvp.Key] = kvp.Value;
			}
		}

		public ChannelValueCollection<T> Clone()
		{
			var clone = new ChannelValueCollection<T>();
			foreach (var item in this)
			{
				clone[item.Key] = (T)item.Value.Clone();
			}

			return clone;
		}

		/// <summary>
		/// The result holds the union of keys, with the other collection's values cloned in where
		/// both have a key. Example: {0:a,1:b} merged with {1:c,2:d} becomes {0:a,1:copy of
		/// c,2:copy of d}.
		/// </summary>
		public void Merge(ChannelValueCollection<T> other)
		{
			if (other == null)
			{
				YYDebug.BreakDebugger("other is null");
				return;
			}

			// Loops over a snapshot so entries can be overwritten without enumerating the
			// dictionary being changed.
			foreach (var myItem in this.ToArray())
			{
				T otherItem;
				if (other.TryGetValue(myItem.Key, out otherItem))
				{
					this[myItem.Key] = (T)otherItem.Clone();
				}	
			}

			foreach (var otherKvp in other)
			{
				if (!ContainsKey(otherKvp.Key))
				{
					this[otherKvp.Key] = (T)otherKvp.Value.Clone();
				}
			}
		}
	}
}
