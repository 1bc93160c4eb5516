using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// This is the base class for Keyframes in IFL Timelines. It handles the data for a keyframe.
    /// </summary>
    /// <typeparam name="T">The type of IKeyframeData this Keyframe allows to be added to it.</typeparam>
    [DataContract]
    public class Keyframe<T> : IKeyframe, IJSONSerialise, ISerialise, IChangeable where T : IKeyframeData
    {
        /// <summary>
        /// Serialise version, used to know what code to use to load the keyframe.
        /// </summary>
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        /// <summary>
        /// Unique Id of the keyframe.
        /// </summary>
        [DataMember, InspectableIgnore]
        public Guid id { get; private set; }

        /// <summary>
        /// The Keyframe Step value this keyframe is stored at in the IKeyframeCollection on the IFL Timeline.
        /// </summary>
        [DataMember, InspectableReadOnly]
        public float Key { get; set; }
        
        /// <summary>
        /// The length this keyframe lasts for. Set, Length MUST be a minimum of 1.
        /// </summary>
        [DataMember, InspectableReadOnly]
        public float Length { get; set; }
        
        /// <summary>
        /// Whether this keyframes IKeyframeData should retain their relative keyframe step end to end, regardless of
        /// specified keyframe length, by stretching the values. 
        /// </summary>
        [DataMember]
        public bool Stretch { get; set; }

        /// <summary>
        /// Whether this keyframe will be applied when exported or played back in the IFL Timeline. 
        /// </summary>
        [DataMember]
        public bool Disabled { get; set; }

        /// <summary>
        /// If false, this keyframe is included in the builds, otherwise data run by this keyframe is dropped.
        /// </summary>
        [DataMember]
        public bool IsCreationKey { get; set; }

        /// <summary>
        /// Dictionary of data this keyframe holds. This data's length cannot be longer than the parent.Length.
        /// </summary>
        [DataMember]
        public ChannelValueCollection<T> Channels { get; set; }

        /// <summary>
        /// Version of the keyframe itself for serialisation code understanding.
        /// </summary>
        [DataMember]
        public string resourceVersion
        {
            get { return version.ToString(); }
        }

        /// <summary>
        /// Serialise version this resource loaded at originally. 
        /// </summary>
        public SerialiseVersion loadedVersion { get; set; }

        /// <summary>
        /// What type of Keyframe this keyframe is based on Type.
        /// </summary>
        [DataMember]
        public string resourceType
        {
            // Turns the generic type name into a readable one. For example, "Keyframe`1" with T
            // named Foo becomes "Keyframe<Foo>".
            get { return GetType().Name.Replace("`1","<"+typeof(T).Name+">"); }
        }

        /// <summary>
        /// Zero when Channels is null.
        /// </summary>
        [InspectableIgnore]
        public int ChannelCount { get { return Channels?.Count ?? 0; } }

        /// <summary>
        /// What type this keyframe is (of IKeyframeData).
        /// </summary>
        public Type GetValueType()
        {
            return typeof(T);
        }

        /// <summary>
        /// Construct a new keyframes. Used during loading only, use
        /// <see cref="IKeyframeCollection.AddKeyframe{T}(float,float,bool,SolbeTec.Resources.ChannelValueCollection{T})"/>
        /// to add a keyframe to an IKeyframeCollection.
        /// </summary>
        public Keyframe()
        {
            // Loading constructor. Key starts at 0 and Length at the minimum of 1, and the
            // collection starts empty, not null.
            id = Guid.NewGuid();
            Channels = new ChannelValueCollection<T>();
            Length = 1;
        }
        
        /// <summary>
        /// Constructor. Create a keyframe to be added to an IKeyframeCollection. 
        /// </summary>
        /// <param name="_key">Keyframe Step to start this keyframe at.</param>
        /// <param name="_length">Length of this keyframe.</param>
        /// <param name="_stretch">Whether IKeyframeData this keyframe holds should stretch between this keyframe and
        /// the next.</param>
        /// <param name="_channels">The IKeyframeData this keyframe holds.</param>
        public Keyframe(float _key, float _length, bool _stretch, ChannelValueCollection<T> _channels)
        {
            id = Guid.NewGuid();
            Key = _key;
            Length = _length;
            Stretch = _stretch;
            // The collection is stored by reference, so later changes made by the caller show
            // through.
            Channels = _channels;
        }

        /// <summary>
        /// Encode this Keyframe into JSON.
        /// </summary>
        public string Serialise()
        {
            // Verify compares against this exact output, so both must use the same settings.
            string keyframeSerialData = JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
            return keyframeSerialData;
        }

        /// <summary>
        /// Create a deserialised object without replacing existing data.
        /// </summary>
        /// <param name="_object">JSON encoded newtonsoft.</param>
        /// <returns>New ResourceBase of Keyframe subclass.</returns>
        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<Keyframe<T>>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Takes a string JSON encoded and loads it into the current keyframe.
        /// </summary>
        /// <param name="_object">JSON encoded string.</param>
        /// <returns>Wether the populate was successful.</returns>
        public bool Populate(string _object)
        {
            try
            {
                // Only properties present in the JSON are overwritten. On failure the error is
                // shown, and the keyframe may be left partly populated.
                JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Upgrades an older resource version file to a newer one.
        /// </summary>
        public string Upgrade(string _object)
        {
            // Parses and re-serialises with the current settings; no fields are transformed.
            string newData = JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
            return newData;
        }

        /// <summary>
        /// Checks whether the given data matches this keyframe's serialised form.
        /// </summary>
        public bool Verify(string _object)
        {
            string newData = Serialise();
            // This is an exact string comparison, so any difference in whitespace or property
            // order counts as a mismatch.
            bool success = _object == newData;
            return success;
        }

        /// <summary>
        /// Create a deep copy of this keyframe.
        /// </summary>
        public Keyframe<T> Clone()
        {
            // The constructor gives the clone a new id, and its channels are deep-cloned. Disabled
            // is copied explicitly.
            var clonedFrame = new Keyframe<T>(Key, Length, Stretch, Channels.Clone()) {Disabled = Disabled, IsCreationKey = IsCreationKey};

            return clonedFrame;
        }
        
        IKeyframe IKeyframe.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Deep copy this keyframe, but keep the base IKeyframeData references in the channels. 
        /// </summary>
        public Keyframe<T> ShallowClone()
        {
            // Keeps the same id and gives the clone its own collection that holds the same values.
            // Adding or removing channels on the clone leaves the original alone, but editing a
            // value affects both.
            var clonedFrame = new Keyframe<T>(Key, Length, Stretch, new ChannelValueCollection<T>(Channels)) { id = id, Disabled = Disabled, IsCreationKey = IsCreationKey };
            
            return clonedFrame;
        }
        
        IKeyframe IKeyframe.ShallowClone()
        {
            return ShallowClone();
        }
        
        /// <summary>
        /// Gets a list of all the used channels in this keyframe, in numeric order.
        /// </summary>
        /// <returns>The list of channels in order of use.</returns>
         public IReadOnlyList<int> GetChannels()
        {
            // Keys come out in the collection's enumeration order.
            return Channels.Keys.ToList();
        }

         /// <summary>
         /// Copy the keyframe's Channels into a new collection, typed as IKeyframeData rather than T. The values
         /// themselves are shared with this keyframe.
         /// </summary>
         /// <returns>The collection of IKeyframeData by channel.</returns>
         public ChannelValueCollection<IKeyframeData> GetChannelCollection()
         {
             // Capacity is preset to the current channel count.
             var KeyframeChannels = new ChannelValueCollection<IKeyframeData>(ChannelCount);
             foreach (var kvp in Channels)
             {
                 // Values are shared, not cloned.
                 KeyframeChannels[kvp.Key] = kvp.Value;
             }

             return KeyframeChannels;
         }
         
         IKeyframeData IKeyframe.GetValue(int _channel)
         {
             return GetValue(_channel);
         }
         
        /// <summary>
        /// Assign a new GUID to this keyframe. 
        /// </summary>
        /// <param name="_newId">Guid value.</param>
        public void OverrideId(Guid _newId)
        {
            id = _newId;
        }

        /// <summary>
        /// Whether the IKeyframeData exists in a specific channel of this keyframe. 
        /// </summary>
        /// <param name="_channel">Channel to check.</param>
        public bool HasChannel(int _channel)
        {
            return Channels?.ContainsKey(_channel) ?? false;
        }

        /// <summary>
        /// Performs a post value assignment of the intruding keyframe onto this keyframe. Used to remove inconsistencies.
        /// </summary>
        /// <typeparam name="R">Keyframe type (when renamed indirectly).</typeparam>
        /// <param name="myself">This keyframe.</param>
        /// <param name="intruder">The keyframe that took it's time.</param>
        public void HandleValueAssignedOntoSelf<R>(Keyframe<R> myself, Keyframe<R> intruder) where R : IKeyframeData
        {
            // For a strongly typed keyframe, we know a lot about the keyframe we're asking
            // to fill in the blanks for us
            myself.Channels.Merge(intruder.Channels);
        }

        /// <summary>
        /// Gets the value at the specified channel. Returns null if the value does not exist in the channel. Best to
        /// use HasChannel before calling this method. 
        /// </summary>
        /// <param name="_channel">The channel to look at.</param>
        /// <returns>The IKeyframeData at the channel, or null.</returns>
        public T GetValue(int _channel = 0)
        {
            // On a missing channel, value stays at default, which is null for reference types.
            Channels.TryGetValue(_channel, out var value);
            return value;
        }

        /// <summary>
        /// Gets the first valid IKeyframeData used for asking the keyframe what it stores. 
        /// </summary>
        /// <returns>IKeyframeData at the lowest channel.</returns>
        public T First()
        {
            IReadOnlyList<int> channels = GetChannels();
            if (channels.Count == 0)
            {
                // An empty keyframe yields default instead of throwing.
                return default;
            }
            // Uses whichever key GetChannels lists first.
            return GetValue(channels[0]);
        }

        IKeyframeData IKeyframe.First()
        {
            return First();
        }

        /// <summary>
        /// Create a new GUID value for this Keyframe. 
        /// </summary>
        public void RefreshId()
        {
            id = Guid.NewGuid();
        }
        
        public void PostDeserialise(GMProject _project, ResourceBase _parent)
        {
            if (Channels == null)			// Events may not have object selection at start up, leading to null entries in the list.
            {
                return;
            }
            
            foreach (KeyValuePair<int, T> channel in Channels)
            {
                 channel.Value.PostDeserialise(_project, _parent);
            }
            // Ownership is set only after every channel value has run its own PostDeserialise.
            Channels.Owner = this;      // Give change responsibility to this keyframe
        }
        
        public ResourceBase GetResource()
        {
            if (Channels == null) return null; 
            // The resource of the first channel value stands for the whole keyframe.
            T resource = First();
            return resource?.GetResource();
        }

        //-----------------------------------------
        //              Change Control
        //-----------------------------------------

        /// <summary>
        /// The IChangeable resource that owns this keyframe.
        /// </summary>
        [InspectableIgnore, UndoDisable, IgnoreDataMember]
        public IChangeable Owner { get; set; }

        bool IChangeable.EventsSuppressed { get; set; }

        /// <summary>
        /// Changeable resources only: PreUndo/PreRedo function call, to handle a changeable resource that should be
        /// ready to be undone/redone (load files data ready etc.) before a file load.
        /// </summary>
        void IChangeable.PreUndo()
        {
            // Undo and redo hooks are forwarded to the owner. Without an owner they do nothing.
            if (Owner != null)
            {
                Owner.PreUndo();
            }
        }

        object IChangeable.Undo()
        {
            // The keyframe keeps no undo state of its own, so it returns itself.
            return this;
        }

        /// <summary>
        /// Changeable resources only: Caused by half of a PreUndo/Undo combination, which is the pair in the stack of
        /// templates.
        /// </summary>
        void IChangeable.PostUndo()
        {
            if (Owner != null)
            {
                Owner.PostUndo();
            }
        }

        /// <summary>
        /// Changeable resources only: PreUndo/PreRedo function call, to handle a changeable resource that should be
        /// ready to be undone/redone (load files data ready etc.) before a keyframecollection load.
        /// </summary>
        void IChangeable.PreRedo()
        {
            if (Owner != null)
            {
                Owner.PreRedo();
            }
        }

        object IChangeable.Redo()
        {
            return this;
        }

        /// <summary>
        /// Changeable resources only: Caused by half of a PreRedo/Redo combination, which is the pair in the stack of
        /// templates.
        /// </summary>
        void IChangeable.PostRedo()
        {
            if (Owner != null)
            {
                Owner.PostRedo();
            }
        }

        void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
        {
            // Null commands are dropped. Without an owner, nothing is stored.
            if (_cmd == null) return;
            Owner?.StoreUndoCommand(_cmd);
        }

        /// <summary>
        /// Dictionary of property names this resource is monitoring, and the functions to call at a Throw_Change.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

        /// <summary>
        /// Called at a change point of a resource, to notify the resources listening that this resource has been
        /// changed.
        /// </summary>
        /// <param name="_property">Property or Field name that is triggering the change.</param>
        /// <param name="_object">The Object which owns the property making the change</param>
        /// <param name="_setDirty">Wether to set the resource dirty, used to stop undo/redos setting resources dirty.</param>
        public void Throw_Change([CallerMemberName] String _property = null, object _object = null, bool _setDirty = true)
        {
            if (_object == null)
            {
                // The keyframe itself becomes the changed object when none is given.
                _object = this;
            }
            // Local watchers are notified first. The change then bubbles to the owner with the
            // same property, object and dirty flag.
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);

            // Tell the owner it has changed too!
            Owner?.Throw_Change(_property, _object, _setDirty);
        }

        /// <summary>
        /// Add a function to a watch list to be notified when this resource changes.
        /// </summary>
        /// <param name="_callback">Callback to add.</param>
        /// <param name="_property">Property to watch for.</param>
        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            // Watcher bookkeeping is delegated to the shared Changeable helpers, using this
            // keyframe's own dictionary.
            Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
        }
        
        /// <summary>
        /// Remove a function from the watch list so it cannot be notified when the resource changes anymore.
        /// </summary>
        /// <param name="_callback"></param>
        /// <param name="_property"></param>
        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
        }
    }
}
