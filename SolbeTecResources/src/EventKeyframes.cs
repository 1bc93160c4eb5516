/*
 * Two keyframe types that hold a list of event name strings: MessageEventKeyframe uses a plain
 * List, and MomentsEventKeyframe uses a ResourceList whose Owner must point back at the keyframe.
 * Both serialise to JSON through Newtonsoft with the shared default settings and report their
 * version and runtime type name. Change notices go to per-property callbacks kept in each object,
 * then up to the Owner, which also receives undo and redo hooks and undo commands. For the moments
 * type, PostDeserialise must run after loading so the list is linked to its keyframe, and Clone
 * links the copy's list to the copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class MessageEventKeyframe : IKeyframeData, IChangeable
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);
        [DataMember]
        public List<string> Events { get; set; }
        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }
        /// <summary>
        /// Callbacks keyed by property name; StartWatchingForChange fills it and Throw_Change reads
        /// it.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties =
        new Dictionary<string, List<ChangedEventCallback>>();

        /// <summary>
        /// Builds a new list with the same names in the same order, so adding or removing names on
        /// the copy leaves the source alone; a null list stays null.
        /// </summary>
        public IKeyframeData Clone() 
        { 
            return new MessageEventKeyframe() 
            { 
                Events = Events == null ? null : new List<string>(Events) 
            }; 
        }

        public void PostDeserialise(GMProject _project, ResourceBase _parent) { }

        public ResourceBase GetResource() { return null; }

        public virtual string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// GetType() gives the runtime type, so a subclass deserialises as itself; the result is a
        /// new object and this one is unchanged.
        /// </summary>
        public virtual object Deserialise(string _object)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Fills this instance in place; failures are shown to the user as a message and turned
        /// into false.
        /// </summary>
        public virtual bool Populate(string _object)
        {
            try
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        public virtual string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Only identical text passes, so differences in order or spacing fail.
        /// </summary>
        public virtual bool Verify(string _object)
        {
            var newObject = Serialise();
            return _object == newObject;
        }

        [InspectableIgnore]
        [UndoDisableAttribute]
        [IgnoreDataMember] public IChangeable Owner { get; set; }
        bool IChangeable.EventsSuppressed { get; set; }
        void IChangeable.PreUndo() { if (Owner != null) Owner.PreUndo(); }
        object IChangeable.Undo() { return this; }
        void IChangeable.PostUndo() { if (Owner != null) Owner.PostUndo(); }
        void IChangeable.PreRedo() { if (Owner != null) Owner.PreRedo(); }
        object IChangeable.Redo() { return this; }
        void IChangeable.PostRedo() { if (Owner != null) Owner.PostRedo(); }
        void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd==null) {return;} if (Owner != null) Owner.StoreUndoCommand(_cmd); }
        /// <summary>
        /// Tells local watchers first, then forwards the same property name, object and _setDirty
        /// to the Owner; a null _object is replaced by this keyframe.
        /// </summary>
        public void Throw_Change(
            [System.Runtime.CompilerServices.CallerMemberName]string _property = null,
            object _object = null, bool _setDirty = true)
        {
            if (_object == null) _object = this;
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);
            if (Owner != null) Owner.Throw_Change(_property, _object, _setDirty);
        }
        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
        { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
        { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }
    }

    [DataContract]
    public class MomentsEventKeyframe : IKeyframeData, IChangeable
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);
        /// <summary>
        /// A ResourceList rather than a plain List, so it carries an Owner that PostDeserialise and
        /// Clone set to the keyframe.
        /// </summary>
        [DataMember]
        public ResourceList<string> Events { get; set; }
        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties =
        new Dictionary<string, List<ChangedEventCallback>>();

        /// <summary>
        /// Copies each name into a new ResourceList in order and sets its Owner to the clone, not
        /// to this keyframe, so the two lists do not share a parent. With null Events, the clone's
        /// list also stays null.
        /// </summary>
        public IKeyframeData Clone() 
        { 
            var clone = new MomentsEventKeyframe();
            if (Events != null)
            {
                clone.Events = new ResourceList<string>();
                foreach (var ev in Events) clone.Events.Add(ev);
                clone.Events.Owner = clone;
            }
            return clone;
        }

        /// <summary>
        /// Needed after any load that replaces Events, because Clone and this method are the only
        /// places in this class that set the list's Owner.
        /// </summary>
        public void PostDeserialise(GMProject _project, ResourceBase _parent)
        {
            if (Events != null)
            {
                Events.Owner = this;
            }
        }

        public ResourceBase GetResource() { return null; }

        /// <summary>
        /// Unlike MessageEventKeyframe, these JSON methods are not virtual, so a subclass cannot
        /// override them.
        /// </summary>
        public string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        public string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            var newObject = Serialise();
            return _object == newObject;
        }

        [InspectableIgnore]
        [UndoDisableAttribute]
        [IgnoreDataMember] public IChangeable Owner { get; set; }
        bool IChangeable.EventsSuppressed { get; set; }
        void IChangeable.PreUndo() { if (Owner != null) Owner.PreUndo(); }
        object IChangeable.Undo() { return this; }
        void IChangeable.PostUndo() { if (Owner != null) Owner.PostUndo(); }
        void IChangeable.PreRedo() { if (Owner != null) Owner.PreRedo(); }
        object IChangeable.Redo() { return this; }
        void IChangeable.PostRedo() { if (Owner != null) Owner.PostRedo(); }
        /// <summary>
        /// Null commands stop here; others reach the Owner if one is set.
        /// </summary>
        void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd==null) {return;} if (Owner != null) Owner.StoreUndoCommand(_cmd); }
        public void Throw_Change(
            [System.Runtime.CompilerServices.CallerMemberName]string _property = null,
            object _object = null, bool _setDirty = true)
        {
            if (_object == null) _object = this;
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);
            if (Owner != null) Owner.Throw_Change(_property, _object, _setDirty);
        }
        /// <summary>
        /// Registers the callback under the given property name in this keyframe's own map, not the
        /// Owner's.
        /// </summary>
        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
        { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
        { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }
    }
}
