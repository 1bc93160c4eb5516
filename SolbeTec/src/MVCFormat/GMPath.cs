/*
 * Defines the model, controller and view for a path resource made of kind, closed, precision,
 * hsnap and vsnap settings plus an ordered list of path points, and a view for a single path point
 * that adds a speed reading to the plain point view. The model holds the values and raises change
 * notifications through Throw_OnChange, and many of its lifecycle, config, dirty and registration
 * hooks pass the call on to each non-null point as well as to the base class. The controller and
 * view are created lazily by the model, and both read values through it. The controller writes to
 * the model only while it is unlocked, and it converts the points list between point controllers
 * and point models by id through the ModelManager. Copy and OverwriteWithModel pull values from
 * another path model: the first raises events, and the second collects ModelPropertyChange
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Read-only view over a GMPathPoint_Model that inherits x and y from GMPoint_View. objectModel
	/// is an as-cast of m_pObject, so speed throws NullReferenceException if the wrapped object is
	/// of any other type.
	/// </summary>
	public class GMPathPoint_View : GMPoint_View
	{
		private GMPathPoint_Model objectModel
		{
			get
			{
				return m_pObject as GMPathPoint_Model;
			}
		}
		#region MVC Upgrades
		internal override System.Type ModelType
		{
			get { return typeof(GMPathPoint_Model); }
		}
		
		public System.Type parentType
		{ 
			get { return typeof(GMPoint_View); }
		}

		public GMPoint_View parent
		{ 
			get { return (GMPoint_View)this; }
		}
		#endregion //MVC Upgrades


		public float speed
		{ 
			get { return objectModel.speed; }
		}

		public GMPathPoint_View(GMPathPoint_Model _model) : base(_model)
		{
		}

		/// <summary>
		/// Hides the base Clone with a typed result; the cast throws InvalidCastException if
		/// base.Clone returns anything other than a GMPathPoint_View.
		/// </summary>
		public new GMPathPoint_View Clone()
		{
			return (GMPathPoint_View)base.Clone();
		}
	}
		
	[DataContract]
	public class GMPath_Model : GMResource_Model
	{
		#region MVC Version
		/// <summary>
		/// Parsed anew on each read and stamped on new models by the default and id constructors.
		/// </summary>
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
		{
			get
			{
				return SolbeTec.MVC.MVCVersion.Parse("1.0");
			}
		}
		#endregion //Version

		#region Controller and View access
		/// <summary>
		/// Created on first access and cached in m_controller; the as-cast yields null if
		/// CreateController stored a different type.
		/// </summary>
		public GMPath_Controller controller
		{
			get
			{
				// Create a controller if we don't have one
				if(m_controller == null)
				{
					CreateController();
				}
				return m_controller as GMPath_Controller;
			}
		}

		public GMPath_View view
		{
			get
			{
				// Create a view if we don't have one
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as GMPath_View;
			}
		}
		#endregion //Controller and View access

		#region Inherited Upgrades
		public System.Type parentType
		{
			get { return typeof(GMResource_Model); }
		}

		public GMResource_Model parent
		{
			get { return (GMResource_Model)this;}
		}
		#endregion //Inherited Upgrades

		#region Members with accessors
		/// <summary>
		/// Reads go through GetConfigProperty with the backing field. A write is ignored while the
		/// model is locked or deleted, or when ComparePropertyValue finds it equal to the current
		/// value, so Throw_OnChange fires only on a real change. closed, precision, hsnap and vsnap
		/// follow the same pattern.
		/// </summary>
		[DataMember]
		public int kind
		{
			get { return (int)GetConfigProperty("kind", m_kind); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.kind) == false)
				{
					SetConfigProperty("kind", value, ref m_kind);
					Throw_OnChange("kind");
				}
			}
		}

		[DataMember]
		public bool closed
		{
			get { return (bool)GetConfigProperty("closed", m_closed); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.closed) == false)
				{
					SetConfigProperty("closed", value, ref m_closed);
					Throw_OnChange("closed");
				}
			}
		}

		/// <summary>
		/// precision starts at 4; m_kind, m_hsnap and m_vsnap start at 0 and m_closed at false.
		/// </summary>
		private int m_precision = 4;
		[DataMember]
		public int precision
		{
			get { return (int)GetConfigProperty("precision", m_precision); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.precision) == false)
				{
					SetConfigProperty("precision", value, ref m_precision);
					Throw_OnChange("precision");
				}
			}
		}

		[DataMember]
		public int hsnap
		{
			get { return (int)GetConfigProperty("hsnap", m_hsnap); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.hsnap) == false)
				{
					SetConfigProperty("hsnap", value, ref m_hsnap);
					Throw_OnChange("hsnap");
				}
			}
		}

		[DataMember]
		public int vsnap
		{
			get { return (int)GetConfigProperty("vsnap", m_vsnap); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.vsnap) == false)
				{
					SetConfigProperty("vsnap", value, ref m_vsnap);
					Throw_OnChange("vsnap");
				}
			}
		}

		private List<GMPathPoint_Model> m_points = new List<GMPathPoint_Model>();
		/// <summary>
		/// Unlike the scalar setters, this one has no equality check, so every accepted assignment,
		/// even of the same list, stores it and raises "points". The list may be null, and the code
		/// below checks for that before using it.
		/// </summary>
		[DataMember]
		public List<GMPathPoint_Model> points
		{
			get { return (List<GMPathPoint_Model>)GetConfigProperty("points", m_points); }
			set	
			{
				if(!m_locked && !m_deleted)
				{
					SetConfigProperty("points", value, ref m_points);
					Throw_OnChange("points");
				}
			}
		}

		#endregion //Members with accessors

		#region Members with no accessors
		private int m_kind;
		private bool m_closed;
		private int m_hsnap;
		private int m_vsnap;
		#endregion //Members with no accessors

		#region Constructors
		public GMPath_Model() : base()
		{
			m_modelName = "GMPath";
			m_mvcversion = LatestMVCVersion;
		}
		public GMPath_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMPath";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name; m_mvcversion is left to the base constructor that receives
		/// _cloneModel.
		/// </summary>
		public GMPath_Model(System.Guid _id, ModelManager _pModelManager, GMPath_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMPath";
		}
		#endregion //Constructors

		#region Operations
		/// <summary>
		/// Takes each scalar field from the source only if it differs, and raises its change only
		/// when _sendEvents is true. For example, copying kind 3 onto kind 2 raises "kind", while
		/// kind 2 onto kind 2 raises nothing. Fields are read and written directly, bypassing the
		/// config-aware accessors and the locked check. A source that is not a GMPath_Model gets
		/// only the base copy.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents=true)
		{
			base.Copy(_copyModel, _sendEvents);
			if (_copyModel is GMPath_Model)
			{
				GMPath_Model copyModel = (GMPath_Model)_copyModel;
				
				if(this.m_kind != copyModel.m_kind)
				{
					this.m_kind = copyModel.m_kind;
					if(_sendEvents)
					{
						Throw_OnChange("kind");
					}
				}
				if(this.m_closed != copyModel.m_closed)
				{
					this.m_closed = copyModel.m_closed;
					if(_sendEvents)
					{
						Throw_OnChange("closed");
					}
				}
				if(this.m_precision != copyModel.m_precision)
				{
					this.m_precision = copyModel.m_precision;
					if(_sendEvents)
					{
						Throw_OnChange("precision");
					}
				}
				if(this.m_hsnap != copyModel.m_hsnap)
				{
					this.m_hsnap = copyModel.m_hsnap;
					if(_sendEvents)
					{
						Throw_OnChange("hsnap");
					}
				}
				if(this.m_vsnap != copyModel.m_vsnap)
				{
					this.m_vsnap = copyModel.m_vsnap;
					if(_sendEvents)
					{
						Throw_OnChange("vsnap");
					}
				}
				// Points get a new list rather than the source's, and each non-null entry is
				// replaced by the result of its Clone. "points" is raised whenever _sendEvents is
				// true, whether or not anything changed.
				this.m_points = copyModel.m_points == null ? null : new List<GMPathPoint_Model>(copyModel.m_points);
				if(this.m_points != null)
				{
					List<GMPathPoint_Model> newModelList = new List<GMPathPoint_Model>(this.m_points);
					for(int i = 0; i< newModelList.Count; ++i)
					{
						m_points[i] = m_points[i] == null ? null : m_points[i].Clone();
					}
				}
				if(_sendEvents)
				{
					Throw_OnChange("points");
				}
			}
		}

		/// <summary>
		/// Same field-by-field copy as Copy, but it raises no events: each changed scalar appends a
		/// ModelPropertyChange to _changeList for the caller to act on.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			if (_copyModel is GMPath_Model)
			{
				GMPath_Model copyModel = (GMPath_Model)_copyModel;
				if(this.m_kind != copyModel.m_kind)
				{
					this.m_kind = copyModel.m_kind;
					_changeList.Add(new ModelPropertyChange(this, "kind"));
				}
				if(this.m_closed != copyModel.m_closed)
				{
					this.m_closed = copyModel.m_closed;
					_changeList.Add(new ModelPropertyChange(this, "closed"));
				}
				if(this.m_precision != copyModel.m_precision)
				{
					this.m_precision = copyModel.m_precision;
					_changeList.Add(new ModelPropertyChange(this, "precision"));
				}
				if(this.m_hsnap != copyModel.m_hsnap)
				{
					this.m_hsnap = copyModel.m_hsnap;
					_changeList.Add(new ModelPropertyChange(this, "hsnap"));
				}
				if(this.m_vsnap != copyModel.m_vsnap)
				{
					this.m_vsnap = copyModel.m_vsnap;
					_changeList.Add(new ModelPropertyChange(this, "vsnap"));
				}
				// Points merge by id. A source point matching an existing id overwrites that
				// existing instance in place, recording its own changes, and the instance is kept.
				// Unmatched source points are taken as they are. Existing points missing from the
				// source drop out of the list without being deleted. For example, existing [A#1,
				// B#2] and source [B'#2, C#3] give [B updated from B', C#3]. A null source list
				// sets ours to null.
				if(copyModel.m_points == null) 
				{
					this.m_points = null;
				}
				else
				{
					List<GMPathPoint_Model> newList = new List<GMPathPoint_Model>(copyModel.m_points.Count);
					foreach(GMPathPoint_Model newModel in copyModel.m_points)
					{
						GMPathPoint_Model foundModel = m_points != null ? m_points.Find((_model) => _model.id == newModel.id) : null;
						if(foundModel != null)
						{
							foundModel.OverwriteWithModel(newModel, _changeList);
							newList.Add(foundModel);
						}
						else
						{
							newList.Add(newModel);
						}
					}
					this.m_points = newList;
				}
				// Recorded every time, even when no point changed.
				_changeList.Add(new ModelPropertyChange(this, "points"));
			}
		}
		#endregion //Operations

		#region Sub-Models
		/// <summary>
		/// Builds a flat depth-first list: the base's models, then each non-null point followed by
		/// its own sub-models. Two points without children add exactly two entries.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> allModels = base.AllSubMVCModels();

			if (m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null)
					{
						allModels.Add(subModel);
						allModels.AddRange(subModel.AllSubMVCModels());
					}
				}
			}

			return allModels;
		}

		#endregion //Sub-Models

		#region Controller and View Management / Defaults
		/// <summary>
		/// Called by the lazy controller and view getters above; CreateAccess receives the concrete
		/// type to build.
		/// </summary>
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMPath_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMPath_View));
		}
		#endregion //Controller and View Management / Defaults
		
		#region MVC interactions
		/// <summary>
		/// Each non-null point is deleted before the base cleanup runs.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if(m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null)
					{
						subModel.Delete();
					}
				}
			}
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			if(m_points != null)
			{
				// Iterates a snapshot copy, so the loop stays valid even if a point's Destroy
				// changes m_points; changing a List during foreach throws.
				foreach(GMPathPoint_Model subModel in new List<GMPathPoint_Model>(m_points))
				{
					if(subModel != null)
					{
						subModel.Destroy();
					}
				}
			}
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if(m_points != null)
			{
				// Iterates a snapshot for the same reason as Destroy, in case a point's Dispose
				// changes m_points.
				foreach(GMPathPoint_Model subModel in new List<GMPathPoint_Model>(m_points))
				{
					if(subModel != null)
					{
						subModel.Dispose();
					}
				}
			}
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// "points" is the only collection checked, using ListHasDeltaChanges on the config-aware
		/// points list.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> configDeltaCollections = new List<string>();

			if(ListHasDeltaChanges<GMPathPoint_Model>(this.points, _configName))
			{
				configDeltaCollections.Add("points");
			}
			return configDeltaCollections;
		}

		/// <summary>
		/// If a delta is stored for _configName, its list changes are restored onto points before
		/// the base push; otherwise only the base runs.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta _configDelta;
			if(ConfigDeltas.TryGetValue(_configName, out _configDelta))
			{
				_configDelta.RestoreListChanges(this.points, "points");
			}
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// With an empty stack it returns before the base call as well. Otherwise it reads the top
		/// delta by popping it and pushing it back, so the stack depth is unchanged when the base
		/// runs.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count == 0)
			{
				return;
			}
			ConfigDelta configDelta = ConfigStack.Pop();
			configDelta.EnumerateListChanges(this.points, "points");
			ConfigStack.Push(configDelta);
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Invokes the reflected method on every non-null point with the same arguments; the base
		/// version is not called here.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if(points != null)
			{
				foreach(GMPathPoint_Model subModel in points)
				{
					if(subModel != null)
					{
						_method.Invoke(subModel, _params);
					}
				}
			}
		}

		/// <summary>
		/// Each non-null point merges its own deltas into the dictionary that the caller passes in.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
		{
			if(points != null)
			{
				foreach(GMPathPoint_Model subModel in points)
				{
					if(subModel != null)
					{
						subModel.AbsorbConfigDeltas(_configDeltas);
					}
				}
			}
		}

		/// <summary>
		/// Returns on the first dirty point; the base check runs only when no point is dirty.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if(m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null && subModel.CheckDirty() )
					{
						return true;
					}
				}
			}
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Applies the flag to every non-null point, passing true as the second argument, then to
		/// the base.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if(m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null)
					{
						subModel.SetDirty(_dirty, true);
					}
				}
			}
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Registers each point with the ModelManager and recurses into its sub-models before the
		/// base registers its own; ReregisterSubMVCModels below follows the same order.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null)
					{
						ModelManager.RegisterObject(subModel);
						subModel.RegisterSubMVCModels();
					}
				}
			}
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null)
					{
						ModelManager.ReregisterObject(subModel);
						subModel.ReregisterSubMVCModels();
					}
				}
			}
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Clears the _config delta on each non-null point, reached through the config-aware points
		/// accessor, then on the base.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if(this.points != null)
			{
				foreach(GMPathPoint_Model subModel in this.points)
				{
					if(subModel != null)
					{
						subModel.ClearConfigDelta(_config);
					}
				}
			}
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Finalises the points first, then the path itself.
		/// </summary>
		public override void Finalise()
		{
			if(m_points != null)
			{
				foreach(GMPathPoint_Model subModel in m_points)
				{
					if(subModel != null)
					{
						subModel.Finalise();
					}
				}
			}
			base.Finalise();
		}
		#endregion //MVC interactions

		public new GMPath_Model Clone()
		{
			return (GMPath_Model)base.Clone();
		}

		/// <summary>
		/// Raises "points" straight through OnChange without reassigning the list, so the points
		/// setter and its bookkeeping are skipped; it does nothing while OnChange is null.
		/// </summary>
		public void RefreshPoints()
		{
			if(OnChange != null)
			{
				OnChange.Throw(new object[] { this, "points" });
			}
		}
	}
	
	/// <summary>
	/// Inspector-facing editing surface. Each setter writes through only when the model's locked is
	/// false, and the model setter then applies its own locked and deleted checks.
	/// </summary>
	[Inspectable("GMPath", null, IsLocalised = false)]
	public class GMPath_Controller : GMResource_Controller
	{
		private GMPath_Model objectModel
		{ 
			get { return m_pObject as GMPath_Model; }
		}
		#region MVC Upgrades
		internal override System.Type ModelType
		{
			get { return typeof(GMPath_Model); }
		}

		public GMPath_View view
		{
			get { return m_pObject.view as GMPath_View; }    // we access the view through the model because that's how we create the MVC structure
		}
		
		public System.Type parentType
		{
			get { return typeof(GMResource_Controller); }
		}

		public GMResource_Controller parent
		{
			get { return (GMResource_Controller)this; }
		}
		#endregion //MVC Upgrades
		
		#region Members
		[Inspectable("kind", "Inspector_Tooltip_kind", IsLocalised = false)]
		public int kind
		{
			get { return objectModel.kind; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.kind = value;
				}
			}
		}

		[Inspectable("closed", "Inspector_Tooltip_closed", IsLocalised = false)]
		public bool closed
		{
			get { return objectModel.closed; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.closed = value;
				}
			}
		}

		[Inspectable("precision", "Inspector_Tooltip_precision", IsLocalised = false)]
		public int precision
		{
			get { return objectModel.precision; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.precision = value;
				}
			}
		}

		[Inspectable("hsnap", "Inspector_Tooltip_hsnap", IsLocalised = false)]
		public int hsnap
		{
			get { return objectModel.hsnap; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.hsnap = value;
				}
			}
		}

		[Inspectable("vsnap", "Inspector_Tooltip_vsnap", IsLocalised = false)]
		public int vsnap
		{
			get { return objectModel.vsnap; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.vsnap = value;
				}
			}
		}

		/// <summary>
		/// Builds a fresh list of point controllers on each read, skipping null models, so editing
		/// the returned list does not change the path. It returns null when the model list is null.
		/// </summary>
		[Inspectable("points", "Inspector_Tooltip_points", IsLocalised = false)]
		public List<GMPathPoint_Controller> points
		{
			get
			{
				if(objectModel.points == null) { return null; }
				List<GMPathPoint_Controller> listOfAccess = new List<GMPathPoint_Controller>();
				foreach(GMPathPoint_Model subModel in objectModel.points)
				{
					if(subModel != null)
					{
						listOfAccess.Add(subModel.controller);
					}
				}
				return listOfAccess;
			}
			// Maps each controller back to its model by id through the ModelManager, keeping the
			// order, and assigns the whole list, which raises "points". A null value clears the
			// list.
			set
			{
				if(objectModel.locked == false)
				{
					if (value == null) { objectModel.points = null; return; }

					List<GMPathPoint_Model> listOfModels = new List<GMPathPoint_Model>( );
					foreach(GMPathPoint_Controller subAccess in value)
					{
						listOfModels.Add( m_pObject.ModelManager.FindObject<GMPathPoint_Model>(subAccess.id) );
					}
					objectModel.points = listOfModels;
				}
			}
		}
		#endregion //Members
		
		#region Constructors
		public GMPath_Controller(GMPath_Model _model) : base(_model)
		{
		}

		public new GMPath_Controller Clone()
		{
			return (GMPath_Controller)base.Clone();
		}

		public void RefreshPoints()
		{
			objectModel.RefreshPoints();
		}
		#endregion //Constructors
	}
	
	/// <summary>
	/// Read-only mirror of the path model; points builds a fresh list of point views on each read,
	/// skipping null models.
	/// </summary>
	public class GMPath_View : GMResource_View
	{
		private GMPath_Model objectModel
		{
			get { return m_pObject as GMPath_Model; }
		}

		#region MVC Upgrades
		internal override System.Type ModelType
		{
			get { return typeof(GMPath_Model); }
		}

		public System.Type parentType
		{ 
			get { return typeof(GMResource_View); }
		}

		public GMResource_View parent
		{
			get { return (GMResource_View)this; }
		}
		#endregion //MVC Upgrades
		
		#region Members
		public int kind
		{
			get { return objectModel.kind; }
		}

		public bool closed
		{
			get { return objectModel.closed; }
		}

		public int precision
		{
			get { return objectModel.precision; }
		}

		public int hsnap
		{
			get { return objectModel.hsnap; }
		}

		public int vsnap
		{
			get { return objectModel.vsnap; }
		}

		public List<GMPathPoint_View> points
		{
			get
			{
				if(objectModel.points == null) { return null; }
				List<GMPathPoint_View> listOfAccess = new List<GMPathPoint_View>();
				foreach(GMPathPoint_Model subModel in objectModel.points)
				{
					if(subModel != null)
					{
						listOfAccess.Add(subModel.view);
					}
				}
				return listOfAccess;
			}
		}
		#endregion //Members

		#region Constructors
		public GMPath_View(GMPath_Model _model) : base(_model)
		{
		}

		public new GMPath_View Clone()
		{
			return (GMPath_View)base.Clone();
		}
		#endregion //Constructors
	}
}
