/*
 * Defines string-valued parameter tracks as a model together with a controller and a view that
 * forward to it. The model keeps a store of StringKeyframe entries as a config property and
 * creates its controller and view on first access. It copies or overwrites that store when another
 * string track is merged into it. A value lookup takes the single keyframe returned for the
 * requested key, with no blending between neighbouring keyframes. The controller refuses store
 * writes while the model is locked, and the view only reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.GUI.Gadgets.Sequences;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMStringTrack_Model : GMParameterTrack_Model
    {
        /// <summary>
        /// This is parsed anew on each read. The two plain constructors stamp it into m_mvcversion,
        /// while the clone constructor does not set it.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        /// <summary>
        /// This backing field is passed to GetConfigProperty and SetConfigProperty. Copy and
        /// OverwriteWithModel compare and replace it directly, bypassing those calls.
        /// </summary>
        private KeyframeStore<StringKeyframe> m_keyframes;

        public new GMStringTrack_Controller controller
        {
            get
            {
                // The controller is created on first request and kept in m_controller, so later
                // reads return the same instance.
                if (m_controller == null)
                {
                    CreateController();
                }
                return (m_controller as GMStringTrack_Controller);
            }
        }

        public new GMStringTrack_View view
        {
            get
            {
                if (m_view == null)
                {
                    CreateView();
                }
                return (m_view as GMStringTrack_View);
            }
        }

        public Type parentType => typeof(GMParameterTrack_Model);

        public GMParameterTrack_Model parent
        {
            get
            {
                return this;
            }
        }

        [DataMember]
        public KeyframeStore<StringKeyframe> keyframes
        {
            get
            {
                return (KeyframeStore<StringKeyframe>)GetConfigProperty("keyframes", m_keyframes);
            }
            set
            {
                // Locked or deleted models ignore the assignment silently, so neither the config
                // write nor the OnChange event happens.
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("keyframes", value, ref m_keyframes);
                    Throw_OnChange("keyframes");
                }
            }
        }

        public GMStringTrack_Model()
        {
            m_modelName = "GMStringTrack";
            m_mvcversion = LatestMVCVersion;
            displayName = "Track_String";
            // The store is assigned through the setter, so construction also raises OnChange for
            // keyframes unless the lock or deleted guard blocks it.
            keyframes = new KeyframeStore<StringKeyframe>();
        }

        public GMStringTrack_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMStringTrack";
            m_mvcversion = LatestMVCVersion;
            displayName = "Track_String";
            keyframes = new KeyframeStore<StringKeyframe>();
        }

        /// <summary>
        /// Unlike the other two constructors, this one sets no version, display name or new
        /// keyframe store here.
        /// </summary>
        public GMStringTrack_Model(Guid _id, ModelManager _pModelManager, GMStringTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMStringTrack";
        }

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);
            GMStringTrack_Model model = _copyModel as GMStringTrack_Model;
            if (model != null)
            {
                // The store is replaced only when the source holds a different one. A new store is
                // built from the source's store, so the two tracks no longer hold the same store
                // instance.
                if (m_keyframes != model.m_keyframes)
                {
                    keyframes = new KeyframeStore<StringKeyframe>(model.m_keyframes);
                    if (_sendEvents)
                    {
                        Throw_OnChange("keyframes");
                    }
                }
            }
            // This call runs even when _copyModel is not a string track, and it passes whatever
            // store this track holds at that point.
            GMTracks.PostCloneBaseTrack(this,getKeyframeStore());
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
            GMStringTrack_Model model = _copyModel as GMStringTrack_Model;
            if (model != null)
            {
                // Unlike Copy, this takes the source's store instance as it is and queues the
                // change in _changeList instead of firing OnChange, so afterwards both models
                // share one store object.
                if (m_keyframes != model.m_keyframes)
                {
                    m_keyframes = model.m_keyframes;
                    _changeList.Add(new ModelPropertyChange(this, "keyframes"));
                }
            }
        }

        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }

        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMStringTrack_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMStringTrack_View));
        }

        internal override void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
        }

        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
        }

        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
        }

        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName); 
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }

        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }

        public new GMStringTrack_Model Clone()
        {
            return (GMStringTrack_Model)base.Clone();
        }

        /// <summary>
        /// Only an exact type match is accepted, so subclasses of StringKeyframe are rejected.
        /// </summary>
        public override bool supportsKeyframe(Type _keyframeType)
        {
            return _keyframeType == typeof(StringKeyframe);
        }

        public override IKeyframeStore getKeyframeStore()
        {
            return keyframes;
        }

        public override IKeyframeStore createEmptyKeyframeStore()
        {
            return new KeyframeStore<StringKeyframe>();
        }

        /// <summary>
        /// The direct cast throws InvalidCastException for stores of any other keyframe type, while
        /// a null store passes the cast.
        /// </summary>
        public override void setKeyframeStore(IKeyframeStore _store)
        {
            keyframes = (KeyframeStore<StringKeyframe>)_store;
        }

        public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            // String tracks supply no dope-sheet key, so callers receive null.
            return null;
        }

        /// <summary>
        /// Returns the String of the one keyframe that getThisOrPreviousKeyframe gives for _key,
        /// and _length is not used. Only that keyframe is checked, so if it lacks _channel the
        /// result is _default even when an earlier keyframe has that channel.
        /// </summary>
        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            IKeyframe keyframe = getThisOrPreviousKeyframe(_key);
            if (keyframe == null)
            {
                return _default;
            }

            if (!keyframe.HasChannel(_channel))
            {
                return _default;
            }

            // The channel value must be a StringKeyframe, because any other type makes this cast
            // throw InvalidCastException.
            return ((StringKeyframe)keyframe.GetValue(_channel)).String; 
        }

    }

    [Inspectable("GMStringTrack", null, 3669, IsLocalised = false)]
    public class GMStringTrack_Controller : GMParameterTrack_Controller
    {
        /// <summary>
        /// This is re-resolved from m_pObject on each use and is null if that object is not a
        /// string-track model.
        /// </summary>
        private GMStringTrack_Model objectModel => (m_pObject as GMStringTrack_Model);

        internal override Type ModelType
        {
            get
            {
                return typeof(GMStringTrack_Model);
            }
        }

        public new GMStringTrack_View view => (m_pObject.view as GMStringTrack_View);

        public Type parentType => typeof(GMParameterTrack_Controller);

        public GMParameterTrack_Controller parent
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// This is the property the inspector edits. Writes are dropped here while the model is
        /// locked, and the model's setter also drops them when the model is deleted.
        /// </summary>
        [Inspectable("keyframes", "Inspector_Tooltip_keyframes", 3698, IsLocalised = false)]
        public KeyframeStore<StringKeyframe> keyframes
        {
            get
            {
                return objectModel.keyframes;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.keyframes = value;
                }
            }
        }

        public GMStringTrack_Controller(GMStringTrack_Model _model) : base(_model)
        {

        }

        public new GMStringTrack_Controller Clone()
        {
            return (GMStringTrack_Controller)base.Clone();
        }

        public override bool supportsKeyframe(Type _keyframeType)
        {
            return objectModel.supportsKeyframe(_keyframeType);
        }

        public override IKeyframeStore getKeyframeStore()
        {
            return objectModel.getKeyframeStore();
        }

        public override IKeyframeStore createEmptyKeyframeStore()
        {
            return objectModel.createEmptyKeyframeStore();
        }

        public override void setKeyframeStore(IKeyframeStore _store)
        {
            objectModel.setKeyframeStore(_store);
        }

        /// <summary>
        /// The result is always null, because the model's override returns null.
        /// </summary>
        public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            return objectModel.getDopeSheetKey(dopesheet, keyframe);
        }

        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            return objectModel.getValue(_channel, _key, _length, _default);
        }

    }

    public class GMStringTrack_View : GMParameterTrack_View
    {
        private GMStringTrack_Model objectModel => (m_pObject as GMStringTrack_Model);

        internal override Type ModelType
        {
            get
            {
                return typeof(GMStringTrack_Model);
            }
        }

        public Type parentType => typeof(GMParameterTrack_View);

        public GMParameterTrack_View parent
        {
            get
            {
                return this;
            }
        }
        
        /// <summary>
        /// Has a getter only, so a view can see the store but cannot replace it.
        /// </summary>
        public KeyframeStore<StringKeyframe> keyframes
        {
            get
            {
                return objectModel.keyframes;
            }
        }
        
        public GMStringTrack_View(GMStringTrack_Model _model) : base(_model)
        {

        }

        public new GMStringTrack_View Clone()
        {
            return (GMStringTrack_View)base.Clone();
        }

        /// <summary>
        /// Uses the same lookup as the controller and the model, so all three return the same
        /// string for the same inputs.
        /// </summary>
        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            return objectModel.getValue(_channel, _key, _length, _default);
        }

    }
}
