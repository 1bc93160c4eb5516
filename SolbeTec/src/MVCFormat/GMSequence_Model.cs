/*
 * Holds the editable state of a sequence resource (playback settings, timing, origin, backdrop,
 * message events and a list of root tracks) and keeps that track tree in step with the model
 * framework. Most properties read through GetConfigProperty, with the backing field as the
 * fallback. They write through SetConfigProperty after a locked, deleted and equality check, then
 * raise OnChange by property name. The tracks setter links each track back to this sequence and
 * forwards the track's changes as "tracks.<name>" events. The lifecycle overrides (dirty checks,
 * registration, config deltas, delete, destroy, dispose and finalise) walk the track list before
 * calling the base. The editor helpers at the end add, insert and remove tracks, decide which
 * resources may become tracks, and turn length and speed into milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.MVC;
using SolbeTec.Sequences;
using SequenceExtensionManager = SolbeTec.MVC.Sequences.SequenceExtensionManager;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Serialized as a data contract, so only members marked DataMember are written; actualSpeed,
    /// blacklistProperties, supportedResourceFilter, controller and view are not part of the stored
    /// data.
    /// </summary>
    [DataContract]
    public class GMSequence_Model : GMResource_Model
    {
        /// <summary>
        /// Parsed anew on each access and stamped onto every sequence built by the two non-cloning
        /// constructors.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        /// <summary>
        /// Static, so one set is shared by every sequence; the instance blacklistProperties setter
        /// replaces it for all instances at once. The entries match property names raised by this
        /// class.
        /// </summary>
        private static HashSet<string> m_blacklistProperties = new HashSet<string>
        {
            "backdropWidth",
            "backdropHeight",
            "showBackdrop",
            "playback",
            "playbackSpeed",
            "playbackSpeedType",
            "volume",
            "lockOrigin",
            "supportedResourceFilter",
        };

        private Guid m_spriteId;
        private eSequencePlayback m_playback;
        /// <summary>
        /// These initialisers give a new sequence speed 30, volume 1, length 50 and a visible 1920
        /// by 1080 backdrop until a copy, overwrite or setter replaces them.
        /// </summary>
        private float m_playbackSpeed = 30f;
        private eAnimSpeedType m_playbackSpeedType;
        private float m_actualSpeed;
        private float m_volume = 1f;
        private float m_headPosition;
        private float m_length = 50f;
        private KeyframeStore<MessageEventKeyframe> m_events;
        /// <summary>
        /// Root-level tracks. The list may be null, and every walker below checks for that. Tracks
        /// in it are expected to have parentSequence set to this and OnChange hooked to
        /// TrackChanged, which the tracks setter arranges.
        /// </summary>
        private List<GMBaseTrack_Model> m_tracks;
        private point m_visibleRange;
        /// <summary>
        /// When true, the xorigin and yorigin setters ignore writes once m_loaded is set.
        /// </summary>
        private bool m_lockOrigin;
        private bool m_showBackdrop = true;
        private int m_backdropWidth = 1920;
        private int m_backdropHeight = 1080;
        private int m_xorigin;
        private int m_yorigin;
        private eResource m_supportedResourceFilter;

        /// <summary>
        /// Sets only the model name and version; all other fields keep their declared defaults.
        /// </summary>
        public GMSequence_Model()
        {
            m_modelName = "GMSequence";
            m_mvcversion = LatestMVCVersion;
        }

        public GMSequence_Model(Guid _id, ModelManager _pModelManager) :
            base(_id, _pModelManager) 
        {
            m_modelName = "GMSequence";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Cloning constructor: the base receives the model to clone from, and only the model name
        /// is set here.
        /// </summary>
        public GMSequence_Model(Guid _id, ModelManager _pModelManager, GMSequence_Model _cloneModel) :
            base(_id, _pModelManager, _cloneModel) 
        {
            m_modelName = "GMSequence";
        }

        /// <summary>
        /// Copies each sequence field from another GMSequence_Model, assigning it only when it
        /// differs and raising its OnChange only when _sendEvents is true. Writes go straight to
        /// the backing fields, so the locked/deleted checks and SetConfigProperty of the public
        /// setters are bypassed. A model of any other type is ignored after the base copy.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);
            GMSequence_Model copyModel = _copyModel as GMSequence_Model;
            if(copyModel != null)
            {
                if(this.m_spriteId != copyModel.m_spriteId)
                {
                    m_spriteId = copyModel.m_spriteId;
                    if(_sendEvents) Throw_OnChange("spriteId");
                }
                if(this.m_playback != copyModel.m_playback)
                {
                    m_playback = copyModel.m_playback;
                    if(_sendEvents) Throw_OnChange("playback");
                }
                if(this.m_playbackSpeed != copyModel.m_playbackSpeed)
                {
                    m_playbackSpeed = copyModel.m_playbackSpeed;
                    if(_sendEvents) Throw_OnChange("playbackSpeed");
                }
                if(this.m_playbackSpeedType != copyModel.m_playbackSpeedType)
                {
                    m_playbackSpeedType = copyModel.m_playbackSpeedType;
                    if(_sendEvents) Throw_OnChange("playbackSpeedType");
                }
                if(this.m_volume != copyModel.m_volume)
                {
                    m_volume = copyModel.m_volume;
                    if(_sendEvents) Throw_OnChange("volume");
                }
                if(this.m_headPosition != copyModel.m_headPosition)
                {
                    m_headPosition = copyModel.m_headPosition;
                    if(_sendEvents) Throw_OnChange("headPosition");
                }
                if(this.m_length != copyModel.m_length)
                {
                    m_length = copyModel.m_length;
                    if(_sendEvents) Throw_OnChange("length");
                }
                if(this.m_events != copyModel.m_events)
                {
                    m_events = copyModel.m_events;
                    if(_sendEvents) Throw_OnChange("events");
                }
                // Tracks are handled differently: the list is always rebuilt with each track
                // replaced by its own Clone, so this model shares no track objects with copyModel.
                // A null source list leaves this list null.
                this.m_tracks = copyModel.m_tracks != null ? new List<GMBaseTrack_Model>(copyModel.m_tracks) : null;
                if (m_tracks != null)
                {
                    List<GMBaseTrack_Model> result = new List<GMBaseTrack_Model>(m_tracks);
                    for (int i = 0; i < result.Count; i++)
                    {
                        m_tracks[i] = m_tracks[i].Clone();
                    }
                }
                // Assigning the property to itself runs the tracks setter. The setter gives each
                // cloned track parentSequence = this, clears its parentTrack and hooks
                // TrackChanged; while the model is locked or deleted it does nothing.
                this.tracks = this.tracks;
                // The tracks event is raised whenever events are enabled, even when the track list
                // did not change.
                if (_sendEvents) Throw_OnChange("tracks");
                if (this.m_visibleRange != copyModel.m_visibleRange)
                {
                    m_visibleRange = copyModel.m_visibleRange;
                    if(_sendEvents) Throw_OnChange("visibleRange");
                }
                if(this.m_lockOrigin != copyModel.m_lockOrigin)
                {
                    m_lockOrigin = copyModel.m_lockOrigin;
                    if(_sendEvents) Throw_OnChange("lockOrigin");
                }
                if(this.m_showBackdrop != copyModel.m_showBackdrop)
                {
                    m_showBackdrop = copyModel.m_showBackdrop;
                    if(_sendEvents) Throw_OnChange("showBackdrop");
                }
                if(this.m_backdropWidth != copyModel.m_backdropWidth)
                {
                    m_backdropWidth = copyModel.m_backdropWidth;
                    if(_sendEvents) Throw_OnChange("backdropWidth");
                }
                if(this.m_backdropHeight != copyModel.m_backdropHeight)
                {
                    m_backdropHeight = copyModel.m_backdropHeight;
                    if(_sendEvents) Throw_OnChange("backdropHeight");
                }
                if(this.m_xorigin != copyModel.m_xorigin)
                {
                    m_xorigin = copyModel.m_xorigin;
                    if(_sendEvents) Throw_OnChange("xorigin");
                }
                if(this.m_yorigin != copyModel.m_yorigin)
                {
                    m_yorigin = copyModel.m_yorigin;
                    if(_sendEvents) Throw_OnChange("yorigin");
                }
            }
        }

        /// <summary>
        /// Performs the same field-by-field transfer as Copy, but raises no events. It appends a
        /// ModelPropertyChange to _changeList for each field that changed and leaves announcing
        /// them to whoever holds the list. Fields are again written directly, bypassing the
        /// setters.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMSequence_Model copyModel = _copyModel as GMSequence_Model;
            if (copyModel != null)
            {
                if (this.m_spriteId != copyModel.m_spriteId)
                {
                    m_spriteId = copyModel.m_spriteId;
                    _changeList.Add(new ModelPropertyChange(this, "spriteId"));
                }
                if (this.m_playback != copyModel.m_playback)
                {
                    m_playback = copyModel.m_playback;
                    _changeList.Add(new ModelPropertyChange(this, "playback"));
                }
                if (this.m_playbackSpeed != copyModel.m_playbackSpeed)
                {
                    m_playbackSpeed = copyModel.m_playbackSpeed;
                    _changeList.Add(new ModelPropertyChange(this, "playbackSpeed"));
                }
                if (this.m_playbackSpeedType != copyModel.m_playbackSpeedType)
                {
                    m_playbackSpeedType = copyModel.m_playbackSpeedType;
                    _changeList.Add(new ModelPropertyChange(this, "playbackSpeedType"));
                }
                if (this.m_volume != copyModel.m_volume)
                {
                    m_volume = copyModel.m_volume;
                    _changeList.Add(new ModelPropertyChange(this, "volume"));
                }
                if (this.m_headPosition != copyModel.m_headPosition)
                {
                    m_headPosition = copyModel.m_headPosition;
                    _changeList.Add(new ModelPropertyChange(this, "headPosition"));
                }
                if (this.m_length != copyModel.m_length)
                {
                    m_length = copyModel.m_length;
                    _changeList.Add(new ModelPropertyChange(this, "length"));
                }
                if (this.m_events != copyModel.m_events)
                {
                    m_events = copyModel.m_events;
                    _changeList.Add(new ModelPropertyChange(this, "events"));
                }
                // Tracks are merged by id. A copyModel track whose id exists here keeps the
                // existing object, which is overwritten recursively and adds its own changes to
                // _changeList; an unknown id adopts copyModel's track object itself. Tracks
                // missing from copyModel are dropped, and the order follows copyModel. Example:
                // here [A1, B1], copy [B2, C2] with B1 and B2 sharing an id gives [B1 overwritten
                // from B2, C2].
                if(copyModel.m_tracks == null)
                {
                    this.m_tracks = null;
                }
                else
                {
                    List<GMBaseTrack_Model> newTrack = new List<GMBaseTrack_Model>(copyModel.m_tracks.Count);

                    foreach (var newModel in copyModel.m_tracks)
                    {
                        var subtrack = m_tracks != null ? m_tracks.Find((_model) => _model.id == newModel.id) : null;
                        if (subtrack != null)
                        {
                            subtrack.OverwriteWithModel(newModel, _changeList);
                            newTrack.Add(subtrack);
                        }
                        else
                        {
                            newTrack.Add(newModel);
                        }
                    }
                    this.m_tracks = newTrack;
                }
                // A tracks change is recorded on every call, whether or not the list changed.
                _changeList.Add(new ModelPropertyChange(this, "tracks"));
                if (this.m_visibleRange != copyModel.m_visibleRange)
                {
                    m_visibleRange = copyModel.m_visibleRange;
                    _changeList.Add(new ModelPropertyChange(this, "visibleRange"));
                }
                if (this.m_lockOrigin != copyModel.m_lockOrigin)
                {
                    m_lockOrigin = copyModel.m_lockOrigin;
                    _changeList.Add(new ModelPropertyChange(this, "lockOrigin"));
                }
                if (this.m_showBackdrop != copyModel.m_showBackdrop)
                {
                    m_showBackdrop = copyModel.m_showBackdrop;
                    _changeList.Add(new ModelPropertyChange(this, "showBackdrop"));
                }
                if (this.m_backdropWidth != copyModel.m_backdropWidth)
                {
                    m_backdropWidth = copyModel.m_backdropWidth;
                    _changeList.Add(new ModelPropertyChange(this, "backdropWidth"));
                }
                if (this.m_backdropHeight != copyModel.m_backdropHeight)
                {
                    m_backdropHeight = copyModel.m_backdropHeight;
                    _changeList.Add(new ModelPropertyChange(this, "backdropHeight"));
                }
                if (this.m_xorigin != copyModel.m_xorigin)
                {
                    m_xorigin = copyModel.m_xorigin;
                    _changeList.Add(new ModelPropertyChange(this, "xorigin"));
                }
                if (this.m_yorigin != copyModel.m_yorigin)
                {
                    m_yorigin = copyModel.m_yorigin;
                    _changeList.Add(new ModelPropertyChange(this, "yorigin"));
                }
            }
        }

        /// <summary>
        /// Returns the base list followed by every non-null track, each immediately followed by its
        /// own sub-models. The result is depth-first, with a track's descendants right after it.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> result = base.AllSubMVCModels();
            if (m_tracks != null)
            {
                foreach(GMBaseTrack_Model _item in m_tracks)
                {
                    if (_item != null)
                    {
                        result.Add(_item);

                        result.AddRange(_item.AllSubMVCModels());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Called lazily by the controller and view properties below on first access.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMSequence_Controller));
        }
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMSequence_View));
        }
        /// <summary>
        /// Hides the base property with a typed controller; the as cast gives null if the created
        /// object is not a GMSequence_Controller.
        /// </summary>
        public new GMSequence_Controller controller
        {
            get
            {
                if (m_controller == null) CreateController();
                return m_controller as GMSequence_Controller;
            }
        }
        public new GMSequence_View view
        {
            get
            {
                if (m_view == null) CreateView();
                return m_view as GMSequence_View;
            }
        }

        /// <summary>
        /// Reports the base resource type and returns the sequence itself, so code asking for a
        /// parent resource gets this model.
        /// </summary>
        public Type parentType { get { return typeof (GMResource_Model); } }
        public GMResource_Model parent { get { return this; } }

        public HashSet<string> blacklistProperties
        {
            get { return m_blacklistProperties; }
            // Assigning replaces the static set shared by all sequences and marks this model
            // dirty; no OnChange is raised.
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, blacklistProperties))
                {
                    m_blacklistProperties = value;
                    Dirty = true;
                }
            }
        }

        /// <summary>
        /// Deletes each non-null track before the base clears this model's own references; unlike
        /// Destroy and Dispose below, it iterates m_tracks directly.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            if (m_tracks != null)
            {
                foreach(GMBaseTrack_Model _track in m_tracks)
                {
                    if (_track != null)
                    {
                        _track.Delete();
                    }
                }
            }
            base.DeleteMVCObjectReferences();
        }

        /// <summary>
        /// Destroys every non-null track from a snapshot of the list, then lets the base destroy
        /// this model's references.
        /// </summary>
        internal override void DestroyMVCObjectReferences()
        {
            if (m_tracks != null)
            {
                // need to copy list as it gets changed as its parent is discarded so iterator fails
                List<GMBaseTrack_Model> _temp = new List<GMBaseTrack_Model>(m_tracks);
                foreach(GMBaseTrack_Model _track in _temp)
                {
                    if (_track != null)
                    {
                        _track.Destroy();
                    }
                }   
            }
            base.DestroyMVCObjectReferences();
        }

        internal override void DisposeMVCObjectReferences()
        {
           if (m_tracks != null)
            {
                // need to copy list as it gets changed as its parent is discarded so iterator fails
                List<GMBaseTrack_Model> _temp = new List<GMBaseTrack_Model>(m_tracks);
                foreach(GMBaseTrack_Model _track in _temp)
                {
                    if (_track != null)
                    {
                        _track.Dispose();
                    }
                }   
            }
            base.DisposeMVCObjectReferences();
        }

        /// <summary>
        /// Only the tracks list is checked. The result names it when ListHasDeltaChanges reports
        /// differences for the given config, and is empty otherwise.
        /// </summary>
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> _result = new List<string>();

            if (ListHasDeltaChanges<GMBaseTrack_Model>(tracks, _configName))
                _result.Add("tracks");

            return _result;
        }

        /// <summary>
        /// If a delta is stored for this config, its recorded track list changes are re-applied to
        /// tracks before the base pushes the remaining properties.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta _currentDelta;
            if (ConfigDeltas.TryGetValue(_configName, out _currentDelta))
            {
                _currentDelta.RestoreListChanges(tracks, "tracks");
            }

            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            // With an empty stack the method returns before the base runs.
            if (ConfigStack.Count == 0)
                return;

            // The top delta is popped only to record the current track list changes into it, then
            // pushed straight back, so the stack depth is unchanged when the base's pop runs.
            ConfigDelta _currentDelta = ConfigStack.Pop();
            _currentDelta.EnumerateListChanges(tracks, "tracks");
            ConfigStack.Push(_currentDelta);

            base.PopConfig_Collections();
        }

        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }

        #region Sub MVC Objects

        /// <summary>
        /// Merges each non-null track's config deltas into the shared dictionary. It walks the
        /// tracks property, which goes through GetConfigProperty, while most walkers below use
        /// m_tracks.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, SolbeTec.MVC.ConfigDelta>> _configDeltas)
        {
            if (tracks != null)
            {
                foreach (GMBaseTrack_Model _item in tracks)
                {
                    if (_item != null)
                    {
                        _item.AbsorbConfigDeltas(_configDeltas);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true on the first dirty track without checking the rest or the base; the base
        /// decides only when no track is dirty.
        /// </summary>
        protected override bool CheckSubMVCDirty()
        {
            if (m_tracks != null)
            {
                foreach (GMBaseTrack_Model _item in m_tracks)
                {
                    if (_item != null && _item.CheckDirty())
                        return true;
                }
            }

            return base.CheckSubMVCDirty();
        }

        /// <summary>
        /// Passes the dirty flag down to every non-null track, with the second argument true,
        /// before the base applies it.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
            if (m_tracks != null)
            {
                foreach (GMBaseTrack_Model _item in m_tracks)
                {
                    if (_item != null)
                    {
                        _item.SetDirty(_dirty, true);
                    }
                }
            }

            base.SetSubMVCDirty(_dirty);
        }

        /// <summary>
        /// Registers each track with the ModelManager before recursing into it, so a parent is
        /// registered ahead of its children; the base runs last.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
            if (m_tracks != null)
            {
                foreach (GMBaseTrack_Model _item in m_tracks)
                {
                    if (_item != null)
                    {
                        ModelManager.RegisterObject(_item);

                        _item.RegisterSubMVCModels();
                    }
                }
            }

            base.RegisterSubMVCModels();
        }

        /// <summary>
        /// Follows the same order as registration, using ReregisterObject.
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
            if (m_tracks != null)
            {
                foreach (GMBaseTrack_Model _item in m_tracks)
                {
                    if (_item != null)
                    {
                        ModelManager.ReregisterObject(_item);

                        _item.ReregisterSubMVCModels();
                    }
                }
            }

            base.ReregisterSubMVCModels();
        }

        /// <summary>
        /// Clears the named config's delta on each track reached through the tracks property, then
        /// on this model through the base.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            if (tracks != null)
            {
                foreach (GMBaseTrack_Model _item in tracks)
                {
                    if (_item != null)
                    {
                        _item.ClearConfigDelta(_config);
                    }
                }
            }

            base.ClearSubMVCConfigDeltas(_config);
        }
        #endregion

        /// <summary>
        /// Finalises tracks before the base finalises this model.
        /// </summary>
        public override void Finalise()
        {
            if (m_tracks != null)
            {
                foreach (GMBaseTrack_Model _item in m_tracks)
                {
                    if (_item != null)
                    {
                        _item.Finalise();
                    }
                }
            }

            base.Finalise();
        }

        /// <summary>
        /// Hides the base Clone with the sequence type; the cast throws InvalidCastException if
        /// base.Clone returns any other type.
        /// </summary>
        public new GMSequence_Model Clone()
        {
            return (GMSequence_Model)base.Clone();
        }

        /// <summary>
        /// Pattern shared by the stored properties: the getter asks GetConfigProperty with the
        /// field as the fallback value. The setter skips locked or deleted models and unchanged
        /// values, then stores through SetConfigProperty and raises OnChange with the property
        /// name.
        /// </summary>
        [DataMember]
        public Guid spriteId
        {
            get { return (Guid)GetConfigProperty("spriteId", m_spriteId); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, spriteId))
                {
                    this.SetConfigProperty("spriteId", value, ref m_spriteId);
                    this.Throw_OnChange("spriteId");
                }
            }
        }
        [DataMember]
        public eSequencePlayback playback
        {
            get { return (eSequencePlayback)GetConfigProperty("playback", m_playback); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, playback))
                {
                    this.SetConfigProperty("playback", value, ref m_playback);
                    this.Throw_OnChange("playback");
                }
            }
        }
        [DataMember]
        public float playbackSpeed
        {
            get { return (float)GetConfigProperty("playbackSpeed", m_playbackSpeed); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, playbackSpeed))
                {
                    this.SetConfigProperty("playbackSpeed", value, ref m_playbackSpeed);   
                    this.Throw_OnChange("playbackSpeed");
                }
            }
        }
        [DataMember]
        public eAnimSpeedType playbackSpeedType
        {
            get { return (eAnimSpeedType)GetConfigProperty("playbackSpeedType", m_playbackSpeedType); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, playbackSpeedType))
                {
                    this.SetConfigProperty("playbackSpeedType", value, ref m_playbackSpeedType);   
                    this.Throw_OnChange("playbackSpeedType");
                }
            }
        }
        /// <summary>
        /// Converts the playback speed into one unit for both speed types. The getter reads the raw
        /// fields rather than GetConfigProperty.
        /// </summary>
        public float actualSpeed
        {
            get
            {
                // FramesPerGameFrame is multiplied by the game's frames per second, and any other
                // type is returned unchanged; for example, 0.5 at 60 game frames per second gives
                // 30.
                return (m_playbackSpeedType == eAnimSpeedType.FramesPerGameFrame) ? m_playbackSpeed * ResourceManager.GetGameFramesPerSecond() : m_playbackSpeed;
            }
            set
            {
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, actualSpeed))
                {
                    this.SetConfigProperty("actualSpeed", value, ref m_actualSpeed);
                    this.Throw_OnChange("actualSpeed");                
                }
            }
        }
        [DataMember]
        public float volume
        {
            get { return (float)GetConfigProperty("volume", m_volume); }
            set 
            { 
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, volume))
                {
                    this.SetConfigProperty("volume", value, ref m_volume);
                    this.Throw_OnChange("volume");
                }
            }
        }
        [DataMember]
        public float headPosition
        {
            get { return (float)GetConfigProperty("headPosition", m_headPosition); }
            set 
            { 
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, headPosition))
                {
                    this.SetConfigProperty("headPosition", value, ref m_headPosition);
                    this.Throw_OnChange("headPosition");
                }
            }
        }
        [DataMember]
        public float length
        {
            get { return (float)GetConfigProperty("length", m_length); }
            set 
            { 
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, length))
                {
                    this.SetConfigProperty("length", value, ref m_length);
                    this.Throw_OnChange("length");
                }
            }
        }
        [DataMember]
        public KeyframeStore<MessageEventKeyframe> events
        {
            get {return (KeyframeStore<MessageEventKeyframe>)GetConfigProperty("events", m_events);}
            set
            {
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, events))
                {
                    this.SetConfigProperty("events", value, ref m_events);
                    this.Throw_OnChange("events");
                }
            }
        }
        /// <summary>
        /// Unlike the other setters this one has no equality check, so assigning the same list
        /// still rewires every track and raises tracks.
        /// </summary>
        [DataMember]
        public List<GMBaseTrack_Model> tracks
        {
            get { return (List<GMBaseTrack_Model>)GetConfigProperty("tracks", m_tracks); }
            set
            {
                if (!this.m_locked && !this.m_deleted)
                {
                   // Outgoing tracks are unhooked first, so they stop forwarding changes and no
                   // longer point at this sequence. Entries are dereferenced without a null check,
                   // so the list must not hold null tracks.
                   if (m_tracks != null)
                    {
                        for (int _i = 0; _i < m_tracks.Count; _i++)
                        {
                            m_tracks[_i].OnChange -= this.TrackChanged;
                            m_tracks[_i].parentSequence = null;
                        }
                    }

                    this.SetConfigProperty("tracks", value, ref m_tracks);

                    // Each incoming track becomes a root track of this sequence: parentTrack is
                    // cleared and its OnChange is forwarded through TrackChanged.
                    if (m_tracks != null)
                    {
                        for (int _i = 0; _i < m_tracks.Count; _i++)
                        {
                            m_tracks[_i].parentSequence = this;
                            m_tracks[_i].parentTrack = null;
                            m_tracks[_i].OnChange += this.TrackChanged;
                        }
                    }

                    this.Throw_OnChange("tracks");
                }
            }
        }

        /// <summary>
        /// Re-raises a track's change under a tracks prefix; for example, a track raising name
        /// becomes tracks.name on the sequence.
        /// </summary>
        public void TrackChanged(object sender, string property)
        {
            Throw_OnChange("tracks." + property);
        }

        [DataMember]
        public point visibleRange
        {
            get { return (point)GetConfigProperty("visibleRange", m_visibleRange); }
            set 
            { 
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, visibleRange))
                {
                    this.SetConfigProperty("visibleRange", value, ref m_visibleRange);
                    this.Throw_OnChange("visibleRange");
                }
            }
        }
        [DataMember]
        public bool lockOrigin
        {
            get { return (bool)GetConfigProperty("lockOrigin", m_lockOrigin); }
            set 
            { 
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, lockOrigin))
                {
                    this.SetConfigProperty("lockOrigin", value, ref m_lockOrigin);
                    this.Throw_OnChange("lockOrigin");
                }
            }
        }
        [DataMember]
        public bool showBackdrop
        {
            get { return (bool)GetConfigProperty("showBackdrop", m_showBackdrop); }
            set 
            { 
                if(!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, showBackdrop))
                {
                    this.SetConfigProperty("showBackdrop", value, ref m_showBackdrop);
                    this.Throw_OnChange("showBackdrop");
                }
            }
        }
        [DataMember]
        public int backdropWidth
        {
            get { return (int)GetConfigProperty("backdropWidth", m_backdropWidth); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, backdropWidth))
                {
                    this.SetConfigProperty("backdropWidth", value, ref m_backdropWidth);
                    this.Throw_OnChange("backdropWidth");
                }
            }
        }

        [DataMember]
        public int backdropHeight
        {
            get { return (int)GetConfigProperty("backdropHeight", m_backdropHeight); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, backdropHeight))
                {
                    this.SetConfigProperty("backdropHeight", value, ref m_backdropHeight);
                    this.Throw_OnChange("backdropHeight");
                }
            }
        }

        [DataMember]
        public int xorigin
        {
            get { return (int)GetConfigProperty("xorigin", m_xorigin); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, xorigin))
                {
                    // With the origin locked and m_loaded set, the write is dropped silently;
                    // while m_loaded is false the value is still stored. The test reads the
                    // m_lockOrigin field, not the lockOrigin property.
                    if (this.m_lockOrigin && m_loaded)
                        return;

                    this.SetConfigProperty("xorigin", value, ref m_xorigin);
                    this.Throw_OnChange("xorigin");
                }
            }
        }
        [DataMember]
        public int yorigin
        {
            get { return (int)GetConfigProperty("yorigin", m_yorigin); }
            set
            {
                if (!this.m_locked && !this.m_deleted && !this.ComparePropertyValue(value, yorigin))
                {
                    // Same lock rule as xorigin: writes are dropped once loaded with the origin
                    // locked.
                    if (this.m_lockOrigin && m_loaded)
                        return;

                    this.SetConfigProperty("yorigin", value, ref m_yorigin);
                    this.Throw_OnChange("yorigin");
                }
            }
        }

        /// <summary>
        /// The getter always returns the same fixed mask of eleven resource kinds, and
        /// canAddResource applies this mask.
        /// </summary>
        public eResource supportedResourceFilter
        {
            get { return eResource.Animcurve | eResource.Game | eResource.Object | eResource.Particle | eResource.Room |
                         eResource.Script | eResource.Sound | eResource.Sprite | eResource.Sequence | eResource.TileSet | eResource.Timeline;
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, supportedResourceFilter))
                {
                    SetConfigProperty<eResource>("supportedResourceFilter", value, ref m_supportedResourceFilter);
                }
            }
        }
        #region Sequence Editor

        /// <summary>
        /// can the given controller be added to the resource tree
        /// </summary>
        public bool canAddResource(ControllerBase _res)
        {
            eResource _filter = this.supportedResourceFilter;
            eResource _resourceType = ResourceHelper.GetTypeFromModelName(_res.modelName);

            // A sequence is refused if it is this sequence's own controller or already contains
            // this sequence in its track hierarchy, so adding it cannot make a sequence contain
            // itself. The cast assumes any controller whose model name maps to Sequence is a
            // GMSequence_Controller.
            if (_resourceType == eResource.Sequence)
            {
                GMSequence_Controller _sequence = (GMSequence_Controller)_res;
                if (_sequence == controller)
                {
                    return false;
                }
                if(_sequence.containsSequence(this.id))
                {
                    return false;
                }
            }

            // Every other kind passes only if its flag is in the mask; for example, a Sound
            // resource passes because Sound is included.
            return (_resourceType & _filter) != 0;
        }

        /// <summary>
        /// create a new resource track for the given resource
        /// </summary>
        /// <param name="_res">resource as a controller base object</param>
        public GMResourceTrack_Controller createResourceTrack(SolbeTec.MVC.ControllerBase _res, float _key)
        {
            // Resources rejected by canAddResource return null before any track is made. The new
            // track is built and keyed but not attached to this sequence; addTrack or insertTrack
            // does that.
            if (canAddResource(_res) == false)
            {
                return null;
            }

            GMBaseTrack_Model _model;
            // The track type is chosen by the runtime type of the controller, and the track takes
            // the resource's name.
            if (SequenceExtensionManager.TryMakeTrack(_res.GetType(), out _model))
            {
                _model.name = ((GMResource_Controller)_res).name;
                
                _model.setKeyframe(0.0f, 0, _res, true);

                return (GMResourceTrack_Controller)_model.controller;
            }

            // Reached when no track can be made for the controller's type: it breaks into the
            // debugger, logs a critical line and returns null.
            YYDebug.BreakDebugger();
            Log.WriteLine(eLog.Critical, "createResourceTrack called with unsupported resource type");
            return null;
        }

        /// <summary>
        /// create a new group, simple or moment track depending on _trackType
        /// </summary>
        public GMBaseTrack_Controller createTrack(Type _trackType)
        {
            GMBaseTrack_Model _model;
            // Returns null when no track model can be made for _trackType; the track made is not
            // added to this sequence.
            if(SequenceExtensionManager.TryMakeTrack(_trackType, out _model))
            {
                return _model.controller;
            }

            return null;
        }

        /// <summary>
        /// remve track from list 
        /// </summary>
        public bool removeTrack(GMBaseTrack_Controller _track)
        {
            // Removal works on the controller's list, which is then assigned back to
            // controller.tracks; the return value says whether the track was found.
            List<GMBaseTrack_Controller> _tracks = this.controller.tracks;
            bool _result = _tracks.Remove(_track);
            this.controller.tracks = _tracks;
            return _result;
        }

        /// <summary>
        /// add track to self
        /// </summary>
        public void addTrack(GMBaseTrack_Controller _track)
        {
            // Unlike insertTrack, a null list from the controller is not replaced here, so the Add
            // would throw.
            List<GMBaseTrack_Controller> _tracks = this.controller.tracks;
            _tracks.Add(_track);
            this.controller.tracks = _tracks;
        }

        /// <summary>
        /// insert track at index into self
        /// </summary>
        public void insertTrack(GMBaseTrack_Controller _track, int _index)
        {
            List<GMBaseTrack_Controller> _trackList = this.controller.tracks;
            // A null list is replaced by an empty one with capacity 8, so inserting into a
            // sequence with no tracks works.
            if (_trackList == null)
            {
                _trackList = new List<GMBaseTrack_Controller>(8);
            }

            // Any index outside 0..Count-1 appends: with 3 tracks, index 5 or -1 adds at position
            // 3, while index 1 inserts before the current second track.
            if (_index < 0 || _index >= _trackList.Count)
            {
                _trackList.Add(_track);
            }
            else
            {
                _trackList.Insert(_index, _track);
            }

            this.controller.tracks = _trackList;
        }

        #endregion
        #region Timeline Helper Functions

        /// <summary>
        /// get index of given track
        /// </summary>
        public int indexOf(GMBaseTrack_Controller _track)
        {
            // Matches by id against the root tracks only, so nested tracks give -1; _track must
            // not be null, because its id is read.
            if (m_tracks == null)
            {
                return -1;
            }

            Guid _trackId = _track.id;
            int count = m_tracks.Count;
            for (int _i = 0; _i < count; ++_i)
            {
                if (m_tracks[_i].id == _trackId)
                {
                    return _i;
                }
            }

            return -1;
        }

        /// <summary>
        /// do we contain the given sequence anywhere in his track heirarchy
        /// </summary>
        public bool containsSequence(Guid _sequenceId)
        {
            // Asks each root track in turn; the sequence's own id is not compared with
            // _sequenceId.
            List<GMBaseTrack_Model> _tracks = m_tracks;

            if (_tracks != null)
            {
                foreach (GMBaseTrack_Model _track in _tracks)
                {
                    if (_track.containsSequence(_sequenceId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// simple function to return a track with a given name 
        /// </summary>
        /// <param name="_trackName">track being searched for</param>
        /// <returns>referenced track controller or null if not found</returns>
        public GMBaseTrack_Controller getRootTrackByName(string _trackName)
        {
            // The hash is computed once and passed to every compareName call, and a null name uses
            // -2 as its hash. Only root tracks are searched, and the first match wins.
            int _hashCode = _trackName != null ? _trackName.GetHashCode() : -2;

            List<GMBaseTrack_Model> _tracks = m_tracks;

            if (_tracks != null)
            {
                foreach (GMBaseTrack_Model _track in _tracks)
                {
                    if (_track.compareName(_trackName, _hashCode))
                    {
                        return _track.controller;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Helper function to get all tracks in the curve
        /// as a flat list
        /// </summary>
        /// <param name="_children">The tracks we should iterate through</param>
        public List<GMBaseTrack_Controller> getFlattenedTracks(List<GMBaseTrack_Controller> _children)
        {
            // Lists tracks depth-first, each parent before its children: [A with children B and C,
            // then D] gives A, B, C, D. A null input returns null, but recursion happens only for
            // non-null sub-lists, so nested results are never null.
            if (_children == null)
            {
                return null;
            }

            var result = new List<GMBaseTrack_Controller>();
            foreach (var track in _children)
            {
                result.Add(track);

                var subTracks = track.tracks;

                if (subTracks != null)
                {
                    result.AddRange(getFlattenedTracks(subTracks));
                }
            }

            return result;
        }

        /// <summary>
        /// Convert from sequence timing to milliseconds
        /// </summary>
        /// <returns>The duration in milliseconds</returns>
        public float getSequenceDurationInMilliseconds()
        {
            // Length in keys divided by keys per second gives seconds. For example, length 50 at
            // actualSpeed 30 gives 50 / 30 * 1000 ≈ 1666.7 ms. A zero actualSpeed yields infinity
            // or NaN under float division rather than an exception.
            return length / actualSpeed * 1000.0f;
        }

        /// <summary>
        /// Duration of a single key in milliseconds
        /// </summary>
        /// <returns>The key milliseconds.</returns>
        public float getKeyDurationInMilliseconds()
        {
            // Total duration divided by length, which reduces to 1000 / actualSpeed: length 50 at
            // speed 30 gives 1666.7 / 50 ≈ 33.3 ms. Length 0 gives 0 / 0, which is NaN.
            return (length / actualSpeed * 1000.0f) / length;
        }

        #endregion
    }
}
