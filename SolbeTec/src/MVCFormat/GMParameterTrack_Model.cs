/*
 * Holds the data for a parameter track: two flags kept in its own fields on top of what
 * GMBaseTrack_Model keeps, plus the wiring that lets the data-contract serializer find six derived
 * track models. Copy and OverwriteWithModel let the base copy its part first and then bring over
 * the flags from another model; Copy raises change events, while OverwriteWithModel records the
 * changes in a list. The controller and view are created on first access and then kept in
 * m_controller and m_view. Most other overrides only call the base.
 */
namespace SolbeTec.MVCFormat
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

	[DataContract]
	[KnownType("SerializationTypes")]
	public class GMParameterTrack_Model : GMBaseTrack_Model
	{
		#region Members

		private bool m_allowChildren;
		private bool m_allowParameters;

		/// <summary>
		/// Parsed from its string on every access; the two constructors that build a fresh model
		/// store it in m_mvcversion.
		/// </summary>
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
		{
			get { return SolbeTec.MVC.MVCVersion.Parse("1.0"); }
		}

		#endregion

		#region Constructors

		public GMParameterTrack_Model() : base()
		{
			m_modelName = "GMParameterTrack";
            m_mvcversion = LatestMVCVersion;
		}
		public GMParameterTrack_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMParameterTrack";
            m_mvcversion = LatestMVCVersion;
		}
		public GMParameterTrack_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMParameterTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			// This copying constructor sets only the model name here; everything else comes from
			// the base constructor, which receives _cloneModel.
			m_modelName = "GMParameterTrack";
		}

		#endregion

		#region Copy/Set Properties

		public override void Copy(SolbeTec.MVC.ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base state is copied first. The flags below are copied only when _copyModel is a
			// GMParameterTrack_Model; otherwise only the base part changes.
			base.Copy(_copyModel, _sendEvents);

			GMParameterTrack_Model copyModel = _copyModel as GMParameterTrack_Model;
			if (copyModel != null)
			{
				// allowChildren
				if(m_allowChildren != copyModel.m_allowChildren)
				{
					// Only a value that differs is written, and the change event fires only then
					// and only when _sendEvents is true, so Copy(x, false) updates silently.
					m_allowChildren = copyModel.m_allowChildren;
					if (_sendEvents) Throw_OnChange("allowChildren");
				}
				// allowParameters
				if(m_allowParameters != copyModel.m_allowParameters)
				{
					m_allowParameters = copyModel.m_allowParameters;
					if (_sendEvents) Throw_OnChange("allowParameters");
				}
			}
		}

        internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, List<SolbeTec.MVC.ModelPropertyChange>  _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
            
            // Same comparison as Copy, but each changed flag is appended to _changeList as a
            // ModelPropertyChange instead of firing an event. For example, if only allowParameters
            // differs, one entry naming it is added after any entries the base call added.
            GMParameterTrack_Model copyModel = _copyModel as GMParameterTrack_Model;
			if (copyModel != null)
			{
				// allowChildren
				if(m_allowChildren != copyModel.m_allowChildren)
				{
					m_allowChildren = copyModel.m_allowChildren;
					_changeList.Add(new  SolbeTec.MVC.ModelPropertyChange(this, "allowChildren"));
				}
				// allowParameters
				if(m_allowParameters != copyModel.m_allowParameters)
				{
					m_allowParameters = copyModel.m_allowParameters;
					_changeList.Add(new  SolbeTec.MVC.ModelPropertyChange(this, "allowParameters"));
				}
			}
        }
		#endregion

		#region Model/Controller/View Casting

		new public GMParameterTrack_Controller controller
		{
			get
			{
				// Created on first access by CreateController and then reused; the 'as' cast gives
				// null if the created object is not a GMParameterTrack_Controller.
				if(m_controller == null)
				{
					CreateController();
				}
				return m_controller as GMParameterTrack_Controller;
			}
		}

		new public GMParameterTrack_View view
		{
			get
			{
				if(m_view == null)
				{
					CreateView();
				}
				return m_view as GMParameterTrack_View;
			}
		}

		new public System.Type parentType
		{
			get
			{
				return typeof(GMBaseTrack_Model);
			}
		}

		new public GMBaseTrack_Model parent
		{
			get { return this; }
		}

		#endregion

		#region Properties

        /// Whether this track allows children, which are typically other tracks.
		[DataMember]
		public override bool allowChildren
		{
            get
            {
                return false;
            }
	        set
	        {
				// Setter order: a locked or deleted model rejects the write; a value equal to what
				// the getter reports is dropped without an event; otherwise SetConfigProperty
				// stores it in m_allowChildren, and allowChildren is then reported as changed.
				if (m_locked || m_deleted) return;
				
				if(ComparePropertyValue(value, this.allowChildren)) return;
				
				//call set and post change event
				this.SetConfigProperty("allowChildren", value, ref m_allowChildren);
				Throw_OnChange("allowChildren");
	        }
		}
        /// Whether this track has properties, and can thus be used to control various aspects of another track or event.
		[DataMember]
		public override bool allowParameters
		{
            get
            {
                return false;
            }
	        set
	        {
				// Same guards and order as allowChildren, storing into m_allowParameters.
				if (m_locked || m_deleted) return;
				
				if(ComparePropertyValue(value, this.allowParameters)) return;
				
				//call set and post change event
				this.SetConfigProperty("allowParameters", value, ref m_allowParameters);
				Throw_OnChange("allowParameters");
	        }
		}
		#endregion

		#region Allow/Get sub-models

		// returns all models referenced, by value or by GUID; post processing replaces GUIDS to map to cloned version
		// of models. List must not contain duplicates.
		public override List<SolbeTec.MVC.ModelBase> AllSubMVCModels()
		{
			// Adds no models of its own and returns the base list unchanged.
			List<SolbeTec.MVC.ModelBase> models = base.AllSubMVCModels();

			return models;
		}

		#endregion

		#region Create/Destroy MVC objects

		protected override void CreateController()
		{
			// The CreateAccess result for the parameter controller type is stored in m_controller,
			// which the controller getter reads after calling this.
			m_controller = this.CreateAccess(typeof(GMParameterTrack_Controller));
		}
		protected override void CreateView()
		{
			m_view = this.CreateAccess(typeof(GMParameterTrack_View));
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

		#endregion

		#region Pushing and Popping Collections

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}
		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		/// <summary>
		/// The body is empty: nothing runs for this model, and the base is not called.
		/// </summary>
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
		}

		#endregion

		#region Temporary Collections

		// create delta lists for sub-models - should only be implemented by models that own other models
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, SolbeTec.MVC.ConfigDelta>> _configDeltas)
		{
		}

		#endregion

	    public GMParameterTrack_Model Clone()
	    {
		    return (GMParameterTrack_Model) base.Clone(); 
	    }
		
		#region SerializationTypes

		/// <summary>
		/// The KnownType attribute on the class names this static method, so the data-contract
		/// serializer calls it to learn the six derived track model types it may meet where a
		/// GMParameterTrack_Model is expected. A new list is built on each call.
		/// </summary>
		public static IEnumerable<Type> SerializationTypes()
		{
			List<Type> types = new List<Type>
			{
				typeof(GMRealTrack_Model),
				typeof(GMStringTrack_Model),
				typeof(GMResourceTrack_Model),
				typeof(GMColorTrack_Model),
				typeof(GMBoolTrack_Model),
				typeof(GMGuidTrack_Model)
			};
			return types;
		}

		#endregion

	}
}
