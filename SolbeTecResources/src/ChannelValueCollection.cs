using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Specialised ResourceDictionary class to hold keyframe data that stores data using it's channel as it's key. 
    /// </summary>
    /// <typeparam name="T">The IKeyframeData type it can hold.</typeparam>
    public class ChannelValueCollection<T> : ResourceDictionary<int, T> where T : IKeyframeData
    {
        /// <summary>
        /// Create an empty collection. 
        /// </summary>
        public ChannelValueCollection()
        {
        }

        /// <summary>
        /// Create an empty collection with the intended size of the collection. 
        /// </summary>
        /// <param name="size"></param>
        public ChannelValueCollection(int size)
            : base(size)
        {
        }

        /// <summary>
        /// Create a collection with a specific IKeyframeData stored on it's channel. 
        /// </summary>
        /// <param name="channel">The channel that is the key for accessing the value.</param>
        /// <param name="item">The value being stored.</param>
        public ChannelValueCollection(int channel, T item)
        {
            this[channel] = item;
        }

        /// <summary>
        /// Create a copy of an existing ChannelValueCollection. 
        /// </summary>
        /// <param name="_channels">ChannelValueCollection to copy.</param>
        public ChannelValueCollection(ChannelValueCollection<T> _channels)
        {
            // A null source yields an empty collection instead of throwing.
            if (_channels == null) return;
            foreach (KeyValuePair<int, T> kvp in _channels)
            {
                // Values are shared with the source, not cloned. Use Clone for independent values.
                this[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Create a clone of this ChannelValueCollection. 
        /// </summary>
        public ChannelValueCollection<T> Clone()
        {
            ChannelValueCollection<T> clone = new ChannelValueCollection<T>();
            foreach (KeyValuePair<int, T> c in this)
            {
                // Each value is copied through its own Clone and cast back to T.
                clone[c.Key] = (T) c.Value.Clone();
            }
            return clone;
        }

        /// <summary>
        /// Sync two collections. This modifies the base collection to merge the data from other into itself, by
        /// overwriting any shared channel keys with clones of other.
        /// </summary>
        /// <param name="other">The ChannelValueCollection to sync with.</param>
        public void Merge(ChannelValueCollection<T> other)
        {
            if (other == null)
            {
                // A null argument signals the debugger and leaves this collection unchanged.
                Debugger.Break();
                return;
            }
            
            // Iterates a snapshot so entries can be reassigned during the loop. Example: this
            // {1:a, 2:b} merged with {2:c, 3:d} gives {1:a, 2:clone of c, 3:clone of d}.
            foreach (KeyValuePair<int, T> c in this.ToArray())
            {
                if (other.TryGetValue(c.Key, out T value))
                {
                    this[c.Key] = (T)value.Clone();
                }
            }

            foreach (KeyValuePair<int, T> kvp in other)
            {
                if (!ContainsKey(kvp.Key))
                {
                    this[kvp.Key] = (T) kvp.Value.Clone();
                }
            }
        }
    }
}
