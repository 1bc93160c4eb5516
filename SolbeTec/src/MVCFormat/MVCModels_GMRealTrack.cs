/*
 * Gives real-valued parameter tracks a controller and a view, each of which reaches its
 * GMRealTrack_Model by casting m_pObject and forwards keyframe-store, interpolation, dope-sheet
 * and value queries to it. Both types are therefore thin facades over one shared model state. The
 * controller lets the inspector read and write the keyframe store but drops writes while the model
 * is locked. The view can only read the store. Both assume m_pObject is a GMRealTrack_Model,
 * because the as-cast otherwise yields null and every forwarded call then throws
 * NullReferenceException.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.GUI.Gadgets.Sequences;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMRealTrack", null, 3285, IsLocalised = false)]
    public class GMRealTrack_Controller : GMParameterTrack_Controller
    {
        /// <summary>
        /// This is re-resolved on every access, so it reflects whatever object m_pObject holds at
        /// that moment.
        /// </summary>
        private GMRealTrack_Model objectModel => (m_pObject as GMRealTrack_Model);

        internal override Type ModelType
        {
            get
            {
                return typeof(GMRealTrack_Model);
            }
        }

        public new GMRealTrack_View view => (m_pObject.view as GMRealTrack_View);

        public Type parentType => typeof(GMParameterTrack_Controller);

        /// <summary>
        /// Returns this same instance, only statically typed as the base controller; it is not a
        /// separate parent object.
        /// </summary>
        public GMParameterTrack_Controller parent
        {
            get
            {
                return this;
            }
        }

        [Inspectable("keyframes", "Inspector_Tooltip_keyframes", 3314, IsLocalised = false)]
        public KeyframeStore<RealKeyframe> keyframes
        {
            get
            {
                return objectModel.keyframes;
            }
            // Assignments made while the model is locked are dropped silently, with no error
            // raised here.
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.keyframes = value;
                }
            }
        }

        public GMRealTrack_Controller(GMRealTrack_Model _model) : base(_model)
        {

        }

        /// <summary>
        /// The base clone is cast back to this type, and the cast throws InvalidCastException if
        /// the base returns an object of another type.
        /// </summary>
        public new GMRealTrack_Controller Clone()
        {
            return (GMRealTrack_Controller)base.Clone();
        }

        public void clearCache()
        {
            objectModel.clearCache();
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
        /// Passes every argument unchanged, so the meaning of _onlyIfEnabled and of the channel
        /// index is decided by the model, not here.
        /// </summary>
        public float interpolateKeys(int _channel, float _key, float _length, float _default, bool _onlyIfEnabled)
        {
            return objectModel.interpolateKeys(_channel, _key, _length, _default, _onlyIfEnabled);
        }

        public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            return objectModel.getDopeSheetKey(dopesheet, keyframe);
        }

        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            return objectModel.getValue(_channel, _key, _length, _default);
        }

        public override object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
        {
            return objectModel.getValueWithoutBaseValue(_channel, _key, _length, _default);
        }

    }

    public class GMRealTrack_View : GMParameterTrack_View
    {
        private GMRealTrack_Model objectModel => (m_pObject as GMRealTrack_Model);

        internal override Type ModelType
        {
            get
            {
                return typeof(GMRealTrack_Model);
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
        /// Has a getter only, so a view can read the store but cannot replace it as the controller
        /// can.
        /// </summary>
        public KeyframeStore<RealKeyframe> keyframes
        {
            get
            {
                return objectModel.keyframes;
            }
        }
        
        public GMRealTrack_View(GMRealTrack_Model _model) : base(_model)
        {

        }

        public new GMRealTrack_View Clone()
        {
            return (GMRealTrack_View)base.Clone();
        }

        /// <summary>
        /// Forwards to the same model method as the controller, so the view and the controller
        /// return identical values for a given channel, key and length.
        /// </summary>
        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            return objectModel.getValue(_channel, _key, _length, _default);
        }

        public override object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
        {
            return objectModel.getValueWithoutBaseValue(_channel, _key, _length, _default);
        }

    }
}
