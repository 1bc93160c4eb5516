/*
 * Holds one curve point: an x position, a value and an optional list of control points. Getters go
 * through GetConfigProperty, and setters skip locked, deleted or equal values before storing the
 * new value and raising a change. A point has no child models, so the child-forwarding overrides
 * are empty and AllSubMVCModels adds nothing; the configuration overrides handle only the
 * controlPoints list.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;

[DataContract]
    public class GMCurvePoint_Model : ModelBase
    {
    internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
    
    /// <summary>
    /// x and value start at 0, and controlPoints starts null rather than empty.
    /// </summary>
    float m_x;
    
    float m_value;
    
    List<point> m_controlPoints;
    
    
    /// <summary>
    /// Return a new or cached controller for this model
    /// </summary>
    public GMCurvePoint_Controller controller {
        // Creates the controller on the first read and returns the cached instance afterwards.
        get
        {
            if(m_controller == null)
                CreateController();
            return m_controller as GMCurvePoint_Controller;
        }
    }
    /// <summary>
    /// Return a new cached view for this model
    /// </summary>
    public GMCurvePoint_View view {
        get
        {
            if(m_view == null)
                CreateView();
            return m_view as GMCurvePoint_View;
        }
    }
    
    public Type parentType
    {
        get {
            return typeof(ModelBase);
        }
    }
    
    public ModelBase parent
    {
        get {
            return this;
        }
    }

            [DataMember ]
            public float x
            {
                get { return (float)GetConfigProperty("x", m_x); }
                set {
                    if (m_locked || m_deleted || ComparePropertyValue(value,this.x))
                        return;
                    SetConfigProperty<float>("x", value, ref m_x);
                    Throw_OnChange("x");
                }
            }
            
            [DataMember ]
            public float value
            {
                get { return (float)GetConfigProperty("value", m_value); }
                set {
                    // ComparePropertyValue checks the incoming value against this.value, the
                    // GetConfigProperty result, not against m_value directly.
                    if (m_locked || m_deleted || ComparePropertyValue(value,this.value))
                        return;
                    SetConfigProperty<float>("value", value, ref m_value);
                    Throw_OnChange("value");
                }
            }
            
            [DataMember ]
            public List<point> controlPoints
            {
                get { return (List<point> )GetConfigProperty("controlPoints", m_controlPoints); }
                set {
                    // No equality check here, so assigning the same list still stores it and
                    // raises a change.
                    if (m_locked || m_deleted)
                        return;
                    SetConfigProperty<List<point> >("controlPoints", value, ref m_controlPoints);
                    Throw_OnChange("controlPoints");
                }
            }
            
        /// <summary> Class for a curve point </summary>
        public GMCurvePoint_Model()
        {
            m_modelName = "GMCurvePoint";
            m_mvcversion = LatestMVCVersion;
        }
        
        public GMCurvePoint_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMCurvePoint";
            m_mvcversion = LatestMVCVersion;
        }
            
                    /// <summary>
                    /// The cloning constructor sets only the model name; m_mvcversion is left as
                    /// the base constructor sets it.
                    /// </summary>
                    public GMCurvePoint_Model(Guid _id, ModelManager _pModelManager, GMCurvePoint_Model _cloneModel)
                        : base(_id, _pModelManager, (ModelBase)_cloneModel)
                    {
                        m_modelName = "GMCurvePoint";
                    }

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            GMCurvePoint_Model _model = _copyModel as GMCurvePoint_Model;
            if( _model != null )
            {
                // Uses exact float inequality; NaN never equals itself, so a NaN in both models is
                // copied again and, with events on, announced on every Copy.
                if(this.m_x != _model.m_x)
                {
                    this.m_x = _model.m_x;
                    if (_sendEvents)
                        Throw_OnChange("x");
                }
                if(this.m_value != _model.m_value)
                {
                    this.m_value = _model.m_value;
                    if (_sendEvents)
                        Throw_OnChange("value");
                }
				
				// The control point list is always replaced by a new list and announced when
				// events are on, even when its contents match.
				this.m_controlPoints = _model.m_controlPoints != null ? new List<point> (_model.m_controlPoints) : null;
				if (_sendEvents)
					Throw_OnChange ("controlPoints");
            }
        }
        
        /// <summary>
        /// Records changes in _changeList instead of raising events; the float fields follow the
        /// same exact comparison as Copy.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMCurvePoint_Model _model = _copyModel as GMCurvePoint_Model;
            if( _model != null )
            {
                if(this.m_x != _model.m_x)
                {
                    this.m_x = _model.m_x;
                    _changeList.Add(new ModelPropertyChange(this, "x"));
                }
                if(this.m_value != _model.m_value)
                {
                    this.m_value = _model.m_value;
                    _changeList.Add(new ModelPropertyChange(this, "value"));
                }
				
				// A controlPoints change is recorded on every call that gets this far, whether or
				// not the list differs.
				this.m_controlPoints = _model.m_controlPoints != null ? new List<point> (_model.m_controlPoints) : null;
				_changeList.Add (new ModelPropertyChange (this, "controlPoints"));
            }
        }
        /// <summary>
        /// Adds nothing to the base list, since a point holds no sub-models.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> submodels = base.AllSubMVCModels();
            return submodels;
        }

        /// <summary>
        /// Create a new controller instance for this model
        /// </summary>
        protected override void CreateController()
        {
            this.m_controller = CreateAccess(typeof(GMCurvePoint_Controller));
        }

        /// <summary>
        /// Create a new view instance for this model
        /// </summary>
        protected override void CreateView()
        {
            this.m_view = CreateAccess(typeof(GMCurvePoint_View));
        }
        
        /// <summary>
        /// These three are empty because a point has no child models to delete, destroy or dispose.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
        }
        internal override void DestroyMVCObjectReferences()
        {
        }
        internal override void DisposeMVCObjectReferences()
        {
        }

        internal override void PushConfig_Collections(string _configName)
        {
            // Restores the controlPoints changes recorded for this configuration, if any, before
            // the base handles its own collections.
            if(ConfigDeltas.TryGetValue(_configName, out ConfigDelta delta))
			{
				delta.RestoreListChanges( this.controlPoints, "controlPoints");
			}
            base.PushConfig_Collections(_configName);
        }
        
        internal override void PopConfig_Collections()
        {
            // With an empty stack the method returns without calling the base; otherwise the top
            // delta is popped, updated with the controlPoints changes and pushed back, keeping the
            // depth the same.
            if(ConfigStack.Count == 0)
                return;
            ConfigDelta delta = ConfigStack.Pop();
			delta.EnumerateListChanges( this.controlPoints, "controlPoints");
			ConfigStack.Push(delta);
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Nothing to forward: a point has no child models.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }

        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
                }

        public GMCurvePoint_Model Clone()
        {
            return (GMCurvePoint_Model)base.Clone();
        }
    }
