/*
 * Keeps one boolean as keyframe data and converts it to and from JSON with Newtonsoft under the
 * shared default settings. Its version and runtime type name are written beside the value. Change
 * notices go first to callbacks registered per property on this object, then to the Owner. The
 * Owner also gets the undo and redo hooks and stored undo commands; without an Owner these go no
 * further.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class BoolKeyframe : IKeyframeData, IChangeable
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);
        [DataMember] public bool Value { get; set; }
        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }
        /// <summary>
        /// Maps a property name to its watching callbacks; the IChangeable watch methods add and
        /// remove entries and Throw_Change reads them.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties =
        new Dictionary<string, List<ChangedEventCallback>>();

        public BoolKeyframe() { }
        public BoolKeyframe(bool value) { Value = value; }

        public IKeyframeData Clone() { return new BoolKeyframe(Value); }

        public void PostDeserialise(GMProject _project, ResourceBase _parent) { }

        public ResourceBase GetResource() { return null; }

        public virtual string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public virtual object Deserialise(string _object)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Writes the JSON values into this existing instance; on any exception the message is
        /// shown to the user and false is returned instead of throwing.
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

        /// <summary>
        /// Parses and re-serialises the JSON with the default settings; no field is renamed or
        /// added.
        /// </summary>
        public virtual string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Compares exact text, so the same values with a different key order or spacing still
        /// fail.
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
        /// A null command is ignored; any other is passed on only when an Owner is set.
        /// </summary>
        void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd==null) {return;} if (Owner != null) Owner.StoreUndoCommand(_cmd); }
        /// <summary>
        /// When no name is given, CallerMemberName supplies the caller's, e.g. a call from a member
        /// named Value passes "Value". A null _object becomes this keyframe, and _setDirty is only
        /// passed on to the Owner.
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
