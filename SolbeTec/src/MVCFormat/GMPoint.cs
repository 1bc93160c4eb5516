/*
 * Defines the model, controller and view for a 2D point with float x and y. The model keeps the
 * coordinates behind config-aware accessors and raises one change per coordinate. The controller
 * edits them only while the model is unlocked, and the view only reads them; both reach the model
 * through m_pObject. A point has no child models, so its sub-model and MVC hooks are empty or pass
 * straight to the base, and GMPathPoint_View extends its view.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMPoint_Model : ModelBase
	{
		#region MVC Version
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
		{
			get
			{
				return SolbeTec.MVC.MVCVersion.Parse("1.0");
			}
		}
		#endregion //Version

		#region Controller and View access
		public GMPoint_Controller controller
		{
			get
			{
				// Create a controller if we don't have one
				if(m_controller == null)
				{
					CreateController();
				}
				return m_controller as GMPoint_Controller;
			}
		}

		public GMPoint_View view
		{
			get
			{
				// Create a view if we don't have one
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as GMPoint_View;
			}
		}
		#endregion //Controller and View access

		#region Inherited Upgrades
		public System.Type parentType
		{
			get { return typeof(ModelBase); }
		}

		public ModelBase parent
		{
			get { return (ModelBase)this;}
		}
		#endregion //Inherited Upgrades

		#region Members with accessors
		private float m_x;
		/// <summary>
		/// Reads go through GetConfigProperty with the backing field. A write is dropped while the
		/// model is locked or deleted, or when ComparePropertyValue finds it equal, so "x" is
		/// raised only for a real change; y works the same way.
		/// </summary>
		[DataMember]
		public float x
		{
			get { return (float)GetConfigProperty("x", m_x); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.x) == false)
				{
					SetConfigProperty("x", value, ref m_x);
					Throw_OnChange("x");
				}
			}
		}

		private float m_y;
		[DataMember]
		public float y
		{
			get { return (float)GetConfigProperty("y", m_y); }
			set	
			{
				if(!m_locked && !m_deleted && ComparePropertyValue(value, this.y) == false)
				{
					SetConfigProperty("y", value, ref m_y);
					Throw_OnChange("y");
				}
			}
		}
		#endregion //Members with accessors

		#region Constructors
		public GMPoint_Model() : base()
		{
			m_modelName = "GMPoint";
			m_mvcversion = LatestMVCVersion;
		}
		public GMPoint_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMPoint";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name; m_mvcversion is left to the base constructor that receives
		/// _cloneModel.
		/// </summary>
		public GMPoint_Model(System.Guid _id, ModelManager _pModelManager, GMPoint_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMPoint";
		}
		#endregion //Constructors

		#region Operations
		/// <summary>
		/// Compares the raw fields with float !=. Copying x 1.5 onto 1.5 does nothing, while 2.0
		/// onto 1.5 sets x and raises "x" if _sendEvents is true. NaN never compares equal, so NaN
		/// on either side always counts as a change.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents=true)
		{
			base.Copy(_copyModel, _sendEvents);
			if (_copyModel is GMPoint_Model)
			{
				GMPoint_Model copyModel = (GMPoint_Model)_copyModel;
				
				if(this.m_x != copyModel.m_x)
				{
					this.m_x = copyModel.m_x;
					if(_sendEvents)
					{
						Throw_OnChange("x");
					}
				}
				if(this.m_y != copyModel.m_y)
				{
					this.m_y = copyModel.m_y;
					if(_sendEvents)
					{
						Throw_OnChange("y");
					}
				}
			}
		}

		/// <summary>
		/// Same comparisons as Copy, but it records ModelPropertyChange entries instead of raising
		/// events; a source that is not a GMPoint_Model gets only the base overwrite.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			if (_copyModel is GMPoint_Model)
			{
				GMPoint_Model copyModel = (GMPoint_Model)_copyModel;
				if(this.m_x != copyModel.m_x)
				{
					this.m_x = copyModel.m_x;
					_changeList.Add(new ModelPropertyChange(this, "x"));
				}
				if(this.m_y != copyModel.m_y)
				{
					this.m_y = copyModel.m_y;
					_changeList.Add(new ModelPropertyChange(this, "y"));
				}
			}
		}
		#endregion //Operations

		#region Sub-Models
		/// <summary>
		/// A point has no children, so the base list is returned unchanged.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> allModels = base.AllSubMVCModels();

			return allModels;
		}

		#endregion //Sub-Models

		#region Controller and View Management / Defaults
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMPoint_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMPoint_View));
		}
		#endregion //Controller and View Management / Defaults
		
		#region MVC interactions
		/// <summary>
		/// Empty because a point owns no sub-models to delete, destroy or dispose.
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

		/// <summary>
		/// A point has no collections of its own to restore, so only the base handles the config.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// No sub-models to invoke on or to take deltas from, so this and AddSubMVCDeltas do
		/// nothing.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
		{
		}
		#endregion //MVC interactions

		public new GMPoint_Model Clone()
		{
			return (GMPoint_Model)base.Clone();
		}
	}
	
	/// <summary>
	/// Inspector-facing editor for a point; the view is reached through the model so that it is the
	/// instance the model created.
	/// </summary>
	[Inspectable("GMPoint", null, IsLocalised = false)]
	public class GMPoint_Controller : ControllerBase
	{
		private GMPoint_Model objectModel
		{ 
			get { return m_pObject as GMPoint_Model; }
		}
		#region MVC Upgrades
		internal override System.Type ModelType
		{
			get { return typeof(GMPoint_Model); }
		}

		public GMPoint_View view
		{
			get { return m_pObject.view as GMPoint_View; }    // we access the view through the model because that's how we create the MVC structure
		}
		
		public System.Type parentType
		{
			get { return typeof(ControllerBase); }
		}

		public ControllerBase parent
		{
			get { return (ControllerBase)this; }
		}
		#endregion //MVC Upgrades
		
		#region Members
		/// <summary>
		/// Writes reach the model only when locked is false; the model setter then repeats its own
		/// locked and deleted check.
		/// </summary>
		[Inspectable("x", "Inspector_Tooltip_x", IsLocalised = false)]
		public float x
		{
			get { return objectModel.x; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.x = value;
				}
			}
		}

		[Inspectable("y", "Inspector_Tooltip_y", IsLocalised = false)]
		public float y
		{
			get { return objectModel.y; }
			set
			{
				if(objectModel.locked == false)
				{
					objectModel.y = value;
				}
			}
		}
		#endregion //Members
		
		#region Constructors
		public GMPoint_Controller(GMPoint_Model _model) : base(_model)
		{
		}

		public new GMPoint_Controller Clone()
		{
			return (GMPoint_Controller)base.Clone();
		}
		#endregion //Constructors
	}
	
	/// <summary>
	/// Read-only mirror of a point model; objectModel is an as-cast, so x and y throw if m_pObject
	/// is not a GMPoint_Model.
	/// </summary>
	public class GMPoint_View : ViewBase
	{
		private GMPoint_Model objectModel
		{
			get { return m_pObject as GMPoint_Model; }
		}

		#region MVC Upgrades
		internal override System.Type ModelType
		{
			get { return typeof(GMPoint_Model); }
		}

		public System.Type parentType
		{ 
			get { return typeof(ViewBase); }
		}

		public ViewBase parent
		{
			get { return (ViewBase)this; }
		}
		#endregion //MVC Upgrades
		
		#region Members
		public float x
		{
			get { return objectModel.x; }
		}

		public float y
		{
			get { return objectModel.y; }
		}
		#endregion //Members

		#region Constructors
		public GMPoint_View(GMPoint_Model _model) : base(_model)
		{
		}

		public new GMPoint_View Clone()
		{
			return (GMPoint_View)base.Clone();
		}
		#endregion //Constructors
	}
}
