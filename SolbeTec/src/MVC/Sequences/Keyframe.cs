using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class Keyframe<T> : IKeyframe where T : IKeyframeData
	{
		[DataMember(Name = "id")]
		public Guid id { get; private set; }

		[DataMember(Name = "key")]
		public float Key { get; set; }

		[DataMember(Name = "length")]
		public float Length { get; set; }

		[DataMember(Name = "stretch")]
		public bool Stretch { get; set; }

		[DataMember(Name = "disabled")]
		public bool Disabled { get; set; }

		[DataMember(Name = "channels")]
		public ChannelValueCollection<T> Channels { get; set; }

		public int ChannelCount { get { return Channels?.Keys.Count ?? 0; } }

		public Type GetValueType()
		{
			return typeof(T);
		}

		/// <summary>
		/// Throws if Channels is null, even though ChannelCount allows for null.
		/// </summary>
		public IList<Guid> GetEmbeddedResourceIds()
		{
			var ids = new List<Guid>(ChannelCount);
			foreach (var kvp in Channels)
			{
				var channelIds = kvp.Value.GetEmbeddedResourceIds();
				if (channelIds != null)
				{
					ids.AddRange(channelIds);
				}
			}
			return ids;
		}

		IKeyframe IKeyframe.Clone()
		{
			return Clone();
		}

		IKeyframe IKeyframe.ShallowClone()
		{
			return ShallowClone();
		}

		/// <summary>
		/// A deep clone gets a new id, clones every channel value and keeps Disabled.
		/// </summary>
		public Keyframe<T> Clone()
		{
			return new Keyframe<T>(Key, Length, Stretch, Channels.Clone())
			{
				Disabled = Disabled,
			};
		}

		/// <summary>
		/// A shallow clone keeps the same id and a new dictionary, but shares the channel values
		/// with this keyframe.
		/// </summary>
		public Keyframe<T> ShallowClone()
		{
			return new Keyframe<T>(Key, Length, Stretch, new ChannelValueCollection<T>(Channels))
			{
				id = id,
				Disabled = Disabled,
			};
		}

		public int[] GetChannels()
		{
			return Channels.Keys.ToArray<int>();
		}

		/// <summary>
		/// Copies into a new collection typed as IKeyframeData; the values are shared, not cloned.
		/// </summary>
		public ChannelValueCollection<IKeyframeData> GetChannelCollection()
		{

			var channelCollection = new ChannelValueCollection<IKeyframeData>(ChannelCount);
			foreach (var kvp in Channels)
			{
				channelCollection[kvp.Key] = kvp.Value;
			}

			return channelCollection;
		}

		IKeyframeData IKeyframe.GetValue(int _channel)
		{
			return GetValue(_channel);
		}

		public void OverrideId(Guid _newId)
		{
			id = _newId;
		}

		public bool HasChannel(int _channel)
		{
			return Channels?.ContainsKey(_channel) ?? false;
		}

		// put this in a member function since it needs to be called a lot, and the caller needs the information on the subtype
		public void HandleValueAssignedOntoSelf<R>(Keyframe<R> myself, Keyframe<R> intruder) where R : IKeyframeData
		{
			// other types handle things like overriding and squishing and deleting, but channelcollection is the same for everyone.
			// let's let new keyframes fill in the gaps where the old keyframe is unconcerned (this simplifies code when someone attempts to paste
			// into the subset of channels they have copied from)
			myself.Channels.Merge(intruder.Channels);
		}

		/// <summary>
		/// A missing channel returns default(T), which is null for class types.
		/// </summary>
		public T GetValue(int _channel)
		{
			T value;
			if (Channels.TryGetValue(_channel, out value))
			{
				return value;
			}

			return default(T);
		}

		/// <summary>
		/// "First" means the first key in the dictionary's enumeration order, not the lowest
		/// channel number.
		/// </summary>
		public T First()
		{
			int[] channels = GetChannels();
			if (channels.Length == 0)
			{
				return default(T);
			}

			return GetValue(channels[0]);
		}

		IKeyframeData IKeyframe.First()
		{
			return First();
		}

		/// <summary>
		/// A default keyframe gets a fresh id, no channels and a length of 1.
		/// </summary>
		public Keyframe()
		{
			id = Guid.NewGuid();
			Channels = new ChannelValueCollection<T>();
			Length = 1;
		}

		/// <summary>
		/// The collection passed in is used directly, not copied, and may be null.
		/// </summary>
		public Keyframe(float _key, float _length, bool _stretch, ChannelValueCollection<T> _channels)
		{
			id = Guid.NewGuid();
			Key = _key;
			Length = _length;
			Stretch = _stretch;
			Channels = _channels;
		}
	}
}
