/*
 * Keyframe data holding a single string, saved and loaded as JSON through Newtonsoft with the
 * shared default settings, together with its version and runtime type name. Changes are announced
 * first to callbacks watching a property on this object and then to the Owner. The Owner is also
 * sent undo and redo hooks and undo commands; with Owner null the chain stops here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class StringKeyframe : IKeyframeData, IChangeable
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);
        [DataMember] public string String { get; set; }
        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }
        /// <summary>
        /// Per-property callback lists; entries come and go through the watch methods, and
        /// Throw_Change reads them.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties =
        new Dictionary<string, List<ChangedEventCallback>>();

        public StringKeyframe() { }
        public StringKeyframe(string str) { String = str; }

        /// <summary>
        /// A null String is carried over as null.
        /// </summary>
        public IKeyframeData Clone() { return new StringKeyframe(String); }

        public void PostDeserialise(GMProject _project, ResourceBase _parent) { }

        public ResourceBase GetResource() { return null; }

        public virtual string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Creates a new instance of the runtime type from the JSON and leaves this one untouched.
        /// </summary>
        public virtual object Deserialise(string _object)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Overwrites fields on this instance; an exception is caught, its message shown, and false
        /// returned.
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
        /// Any textual difference, even in spacing or key order, makes this false.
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
        /// <summary>
        /// Drops null commands; otherwise forwards to the Owner if present.
        /// </summary>
        void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd==null) {return;} if (Owner != null) Owner.StoreUndoCommand(_cmd); }
        /// <summary>
        /// Omitting _property makes CallerMemberName pass the calling member's name. A null _object
        /// is swapped for this keyframe before local callbacks run, and the Owner then gets the
        /// same three arguments.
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
}
