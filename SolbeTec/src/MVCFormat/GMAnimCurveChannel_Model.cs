/*
 * Holds one animation curve channel: a description, a curve function, an iteration count and a
 * list of curve point models it treats as its sub-models. Property getters pass the backing field
 * to GetConfigProperty, and setters skip locked, deleted or unchanged values before calling
 * SetConfigProperty and raising Throw_OnChange. Copy and OverwriteWithModel bring another
 * channel's data across, one raising events and the other recording changes in a list. The
 * remaining overrides carry lifecycle, registration, dirty-state and configuration-delta work down
 * to each non-null point. Controller and view objects are created on first use and cached, and
 * setSingleValue builds a one-point curve through the controller.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Inspector;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Utils;
using System.Linq;

[DataContract]
    public class GMAnimCurveChannel_Model : ModelBase
    {
    /// <summary>
    /// Parsed from the text "1.0" on each access rather than stored; the two normal constructors
    /// stamp new models with it.
    /// </summary>
    internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
    
    /// <summary>
    /// Default text held until a description is set or copied in.
    /// </summary>
    string m_description = "AnimCurveChannelDesc_Default";
    
    eAnimCurveType m_function;
    
    /// <summary>
    /// New channels start with 32 iterations, while m_function starts at the enum's zero value.
    /// </summary>
    ushort m_iterations = 32;
    
    /// <summary>
    /// Starts null rather than empty, which is why every loop over the points checks for null
    /// first.
    /// </summary>
    List<GMCurvePoint_Model> m_points;
    
    
    /// <summary>
    /// Return a new or cached controller for this model
    /// </summary>
    public GMAnimCurveChannel_Controller controller {
        // Creates the controller only on the first read; later reads return the instance kept in
        // m_controller.
        get
        {
            if(m_controller == null)
                CreateController();
            return m_controller as GMAnimCurveChannel_Controller;
        }
    }
    /// <summary>
    /// Return a new cached view for this model
    /// </summary>
    public GMAnimCurveChannel_View view {
        get
        {
            if(m_view == null)
                CreateView();
            return m_view as GMAnimCurveChannel_View;
        }
    }
    
    /// <summary>
    /// Returns the fixed base type, not a value computed from the runtime type.
    /// </summary>
    public Type parentType
    {
        get {
            return typeof(ModelBase);
        }
    }
    
    /// <summary>
    /// Returns this instance typed as ModelBase, not a separate parent object.
    /// </summary>
    public ModelBase parent
    {
        get {
            return this;
        }
    }

            [DataMember ]
            public string description
            {
                // Returns the result of GetConfigProperty, given the backing field, cast back to
                // string, rather than reading m_description directly.
                get { return (string)GetConfigProperty("description", m_description); }
                set {
                    // Locked or deleted models, and values that ComparePropertyValue finds equal
                    // to the current one, return early, so a no-op assignment raises no change
                    // event.
                    if (m_locked || m_deleted || ComparePropertyValue(value,this.description))
                        return;
                    SetConfigProperty<string>("description", value, ref m_description);
                    Throw_OnChange("description");
                }
            }
            
            [DataMember ]
            public eAnimCurveType function
            {
                get { return (eAnimCurveType)GetConfigProperty("function", m_function); }
                set {
                    if (m_locked || m_deleted || ComparePropertyValue(value,this.function))
                        return;
                    SetConfigProperty<eAnimCurveType>("function", value, ref m_function);
                    Throw_OnChange("function");
                }
            }
            
            [DataMember ]
            public ushort iterations
            {
                // The boxed result is unboxed as ushort, so GetConfigProperty must hand back a
                // ushort for this name or the cast throws InvalidCastException.
                get { return (ushort)GetConfigProperty("iterations", m_iterations); }
                set {
                    if (m_locked || m_deleted || ComparePropertyValue(value,this.iterations))
                        return;
                    SetConfigProperty<ushort>("iterations", value, ref m_iterations);
                    Throw_OnChange("iterations");
                }
            }
            
            [DataMember ]
            public List<GMCurvePoint_Model> points
            {
                get { return (List<GMCurvePoint_Model> )GetConfigProperty("points", m_points); }
                set {
                    // Unlike the scalar setters there is no equality check, so assigning even the
                    // same list stores it again and raises a points change.
                    if (m_locked || m_deleted)
                        return;
                    SetConfigProperty<List<GMCurvePoint_Model> >("points", value, ref m_points);
                    Throw_OnChange("points");
                }
            }
            
        /// <summary> A single animation curve channel </summary>
        public GMAnimCurveChannel_Model()
        {
            // Both this constructor and the next set the model name and stamp the latest MVC
            // version.
            m_modelName = "GMAnimCurveChannel";
            m_mvcversion = LatestMVCVersion;
        }
        
        public GMAnimCurveChannel_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMAnimCurveChannel";
            m_mvcversion = LatestMVCVersion;
        }
            
                    /// <summary>
                    /// The cloning constructor sets only the model name; m_mvcversion is left as
                    /// the base constructor sets it.
                    /// </summary>
                    public GMAnimCurveChannel_Model(Guid _id, ModelManager _pModelManager, GMAnimCurveChannel_Model _cloneModel)
                        : base(_id, _pModelManager, (ModelBase)_cloneModel)
                    {
                        m_modelName = "GMAnimCurveChannel";
                    }

        /// <summary>
        /// Runs the base copy first; when the source is not a GMAnimCurveChannel_Model only that
        /// base copy happens.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            GMAnimCurveChannel_Model _model = _copyModel as GMAnimCurveChannel_Model;
            if( _model != null )
            {
                // Each scalar is copied and announced only when it differs, so an identical source
                // raises no scalar events.
                if(this.m_description != _model.m_description)
                {
                    this.m_description = _model.m_description;
                    if (_sendEvents)
                        Throw_OnChange("description");
                }
                if(this.m_function != _model.m_function)
                {
                    this.m_function = _model.m_function;
                    if (_sendEvents)
                        Throw_OnChange("function");
                }
                if(this.m_iterations != _model.m_iterations)
                {
                    this.m_iterations = _model.m_iterations;
                    if (_sendEvents)
                        Throw_OnChange("iterations");
                }
				
				// Points go into a new list and each entry is replaced by its own Clone, so this
				// channel shares no point objects with the source; a source holding [P1, P2]
				// leaves this channel with [P1 clone, P2 clone].
				this.m_points = _model.m_points != null ? new List<GMCurvePoint_Model> (_model.m_points) : null;
				if (this.m_points != null)
				{
					var  __temp = new List<GMCurvePoint_Model> (this.m_points);
					for (int i = 0; i < __temp.Count; ++i)
                    	this.m_points[i] = this.m_points[i].Clone();
				}
				// The points event is raised whenever events are on, even if the point data did
				// not change.
				if (_sendEvents)
					Throw_OnChange ("points");
            }
        }
        
        /// <summary>
        /// Works like Copy but appends each change to _changeList instead of raising events, and
        /// matches points by id so that surviving point objects are updated in place.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMAnimCurveChannel_Model _model = _copyModel as GMAnimCurveChannel_Model;
            if( _model != null )
            {
                if(this.m_description != _model.m_description)
                {
                    this.m_description = _model.m_description;
                    _changeList.Add(new ModelPropertyChange(this, "description"));
                }
                if(this.m_function != _model.m_function)
                {
                    this.m_function = _model.m_function;
                    _changeList.Add(new ModelPropertyChange(this, "function"));
                }
                if(this.m_iterations != _model.m_iterations)
                {
                    this.m_iterations = _model.m_iterations;
                    _changeList.Add(new ModelPropertyChange(this, "iterations"));
                }
				if( _model.m_points == null )
					this.m_points = null;
				else
				{
					// Example: this holds [A, B] and the source holds [A2 with A's id, C]; A is
					// overwritten from A2 with its own changes added to _changeList, C is taken as
					// the very object the source holds, and B is dropped, giving [A, C].
					var new_points = new List<GMCurvePoint_Model> (_model.m_points.Count);
					foreach (GMCurvePoint_Model newModel in _model.m_points)
					{
						// When m_points is null there is no existing point to match, so the incoming
						// point is taken.
						GMCurvePoint_Model oldModel = m_points?.Find(_model => _model.id == newModel.id);
						if (oldModel != null)
						{
							oldModel.OverwriteWithModel(newModel, _changeList);
							new_points.Add(oldModel);
						}
						else
							new_points.Add(newModel);
						
					}
					this.m_points = new_points;
				}
				// A points entry is recorded on every call that gets this far, even when the list
				// is unchanged.
				_changeList.Add (new ModelPropertyChange (this, "points"));
            }
        }
        /// <summary>
        /// Adds each non-null point followed by that point's own sub-models to what the base
        /// returns; a GMCurvePoint_Model adds none of its own, so the result is flat.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> submodels = base.AllSubMVCModels();
            if(m_points != null)
                foreach(var m in m_points)
                    if(m != null)
                    {
                        submodels.Add(m);
                        submodels.AddRange(m.AllSubMVCModels());
                    }
            return submodels;
        }

        /// <summary>
        /// Create a new controller instance for this model
        /// </summary>
        protected override void CreateController()
        {
            this.m_controller = CreateAccess(typeof(GMAnimCurveChannel_Controller));
        }

        /// <summary>
        /// Create a new view instance for this model
        /// </summary>
        protected override void CreateView()
        {
            this.m_view = CreateAccess(typeof(GMAnimCurveChannel_View));
        }
        
        /// <summary>
        /// Deletes every non-null point, walking m_points itself, whereas the Destroy and Dispose
        /// versions below walk a copy.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            if( m_points != null)
                foreach(var _child in m_points)
                    if( _child != null)
						_child.Delete();        }
        /// <summary>
        /// Iterates a copy so the loop stays valid if a child's Destroy changes m_points; changing
        /// a List during foreach would throw InvalidOperationException.
        /// </summary>
        internal override void DestroyMVCObjectReferences()
        {
            if( m_points != null)
                foreach(var _child in new List<GMCurvePoint_Model>( m_points ))
                    if( _child != null)
						_child.Destroy();        }
        internal override void DisposeMVCObjectReferences()
        {
            if( m_points != null)
                foreach(var _child in new List<GMCurvePoint_Model>( m_points ))
                    if( _child != null)
						_child.Dispose();        }

        /// <summary>
        /// Returns a list holding "points" when ListHasDeltaChanges finds changes for this
        /// configuration, otherwise an empty list.
        /// </summary>
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> columns = new List<string>();
			if( ListHasDeltaChanges(this.points, _configName) )
				columns.Add( "points");
			return columns;
        }
        /// <summary>
        /// If a delta exists for the named configuration, its recorded points changes are restored
        /// before the base handles its own collections.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            if(ConfigDeltas.TryGetValue(_configName, out ConfigDelta delta))
			{
				delta.RestoreListChanges( this.points, "points");
			}
            base.PushConfig_Collections(_configName);
        }
        
        /// <summary>
        /// Takes the top delta off the stack, records the current points changes into it and pushes
        /// it back, so the stack depth is unchanged; with an empty stack the method returns without
        /// calling the base.
        /// </summary>
        internal override void PopConfig_Collections()
        {
            if(ConfigStack.Count == 0)
                return;
            ConfigDelta delta = ConfigStack.Pop();
			delta.EnumerateListChanges( this.points, "points");
			ConfigStack.Push(delta);
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Calls the reflected method on each non-null point with the same arguments, carrying the
        /// configuration operation down to the children.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
            if(points != null)
                foreach(var _child in points)
                    if( _child != null)
                        _method.Invoke(_child, _params);
        }

        /// <summary>
        /// Lets each non-null point add its own deltas into the shared dictionary.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            if(points != null)
                foreach(var _child in points)
                    if( _child != null)
                       _child.AbsorbConfigDeltas(_configDeltas);
        }
    
        /// <summary>
        /// Returns true at the first dirty point without checking the rest or the base; only when
        /// no point is dirty does the base decide.
        /// </summary>
        protected override bool CheckSubMVCDirty()
        {
                        if( m_points != null )
                foreach (var child in m_points)
                    if( child != null )
                    if( child.CheckDirty() )
                        return true;
                        return base.CheckSubMVCDirty();
        }
        /// <summary>
        /// Pushes the dirty value to each point, passing true as the second argument, before
        /// updating the base.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
                        if( m_points != null )
                foreach (var child in m_points)
                    if( child != null )
                    child.SetDirty(_dirty, true);
                        base.SetSubMVCDirty(_dirty);
        }
        /// <summary>
        /// Registers each point with the ModelManager and then that point's own sub-models, before
        /// the base registration.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
                        if( m_points != null )
                foreach (var child in m_points)
                    if( child != null )
                    {
						ModelManager.RegisterObject(child);
						child.RegisterSubMVCModels();
					}
                        base.RegisterSubMVCModels();
        }
        internal override void ReregisterSubMVCModels()
        {
                        if( m_points != null )
                foreach (var child in m_points)
                    if( child != null )
                    {
						ModelManager.ReregisterObject(child);
						child.ReregisterSubMVCModels();
					}
                        base.ReregisterSubMVCModels();
        }
        /// <summary>
        /// Reads through the points property rather than m_points, as do MVCConfigsFunction and
        /// AddSubMVCDeltas.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(string _config)
        {
                        if( points != null )
                foreach (var child in points)
                    if( child != null )
                    child.ClearConfigDelta(_config);
                        base.ClearSubMVCConfigDeltas(_config);
        }

        /// <summary>
        /// Finalises the points before the base finalises the channel.
        /// </summary>
        public override void Finalise()
        {
                        if( m_points != null )
                foreach (var child in m_points)
                    if( child != null )
                    child.Finalise();
                        base.Finalise();
        }
        public GMAnimCurveChannel_Model Clone()
        {
            return (GMAnimCurveChannel_Model)base.Clone();
        }
        
        /// <summary>
        /// Sets this channel to store a single value
        /// This makes a simple curve channel with a single keyframe at 0
        /// </summary>
        public void	setSingleValue( float _value )
		{
			// Goes through the controller, so a locked channel is left unchanged; otherwise the
			// new one-point list replaces all existing points, and if the new point's id matches
			// none of them it receives a fresh Guid. Example: setSingleValue(5) leaves one point
			// with x 0 and value 5.
			controller.points = new List<GMCurvePoint_Controller> { createPoint(0.0f, _value) };
		}
		
		public GMCurvePoint_Controller	createPoint( float _x, float _value )
		{
			// Created through the global IDE.ms_ModelManager, not this channel's ModelManager, and
			// not added to any list here; x and value are set through the model setters, so their
			// change handling applies.
			GMCurvePoint_Model curve = IDE.ms_ModelManager.CreateObject<GMCurvePoint_Model>("GMCurvePoint");
			curve.x = _x;
			curve.value = _value;
			return curve.controller;
		}
    }
