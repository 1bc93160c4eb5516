/*
 * Keeps a room path layer tied to one path resource. The path is held both as a saved Guid
 * (pathId) and as a live GMPath_Controller (Path). LinkProperties installs an OnChange handler
 * that keeps the two in step in both directions. When inheritLayerSettings is on and a parent path
 * layer exists, the Path getter returns the parent's path, and CopyParent rebinds the local
 * reference to it. kind, closed and precision are read from and written to the current path, and
 * events from that path come back through Layer_PathChanged. Finalise resolves the controller from
 * pathId after loading.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMRPathLayer_Model : GMRLayer_Model
	{
		#region Versioning
		/// <summary>
		/// Version stamped into m_mvcversion by the two non-clone constructors; `new` hides the
		/// base layer's value.
		/// </summary>
		internal new static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
		#endregion

		#region Constructor

		/// <summary>
		/// Builds an empty layer for the given room and installs the Path/pathId sync handler.
		/// </summary>
		public GMRPathLayer_Model(GMRoom_View _ownerRoom)
			: base(_ownerRoom)
		{
			m_modelName = "GMRPathLayer";

			m_mvcversion = LatestMVCVersion;

			LinkProperties();
		}

		public GMRPathLayer_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom)
			: base(_id, _pModelManager, _ownerRoom)
		{
			m_modelName = "GMRPathLayer";

			m_mvcversion = LatestMVCVersion;

			LinkProperties();
		}

		/// <param name="_cloneModel">- Model who's properties will be copied over</param>
		public GMRPathLayer_Model(Guid _id, ModelManager _pModelManager, GMRPathLayer_Model _cloneModel)
			: base(_id, _pModelManager, _cloneModel)
		{
			// Only the model name is set here; this constructor neither stamps the version nor
			// calls LinkProperties.
			m_modelName = "GMRPathLayer";
		}

		/// <summary>
		/// Copies pathId and colour after the base copy. A field raises its event only when its
		/// value differs and _sendEvents is true. If the source is not a path layer, only the base
		/// part is copied.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);

			GMRPathLayer_Model copyModel = _copyModel as GMRPathLayer_Model;
			if (copyModel != null)
			{
								if (this.m_pathId != copyModel.m_pathId)
				{
					this.m_pathId = copyModel.m_pathId;
					if (_sendEvents)
						Throw_OnChange("pathId");
				}
								if (this.m_colour != copyModel.m_colour)
				{
					this.m_colour = copyModel.m_colour;
					if (_sendEvents)
						Throw_OnChange("colour");
				}
							}
		}

		/// <summary>
		/// While inheriting from a parent layer, points m_Path at the parent's path controller. The
		/// ReferenceEquals check skips resubscribing and the "Path" event when the controller is
		/// already the same one.
		/// </summary>
		public override void CopyParent(bool _sendEvents = true)
		{
			base.CopyParent(_sendEvents);


			if (this.parentLayer != null)
			{
			if (this.inheritLayerSettings)
			{
						if (ReferenceEquals(this.m_Path,this.parentLayer.Path) == false)
					{
						// Unhooks the old controller first, so a path this layer no longer uses
						// cannot still reach Layer_PathChanged or PathDeleted.
						if (this.m_Path != null)
						{
							this.m_Path.OnChange -= Layer_PathChanged;
							this.m_Path.OnDelete -= PathDeleted;
						}
						this.m_Path = this.parentLayer.Path;
						if (this.m_Path != null)
						{
							this.m_Path.OnChange += Layer_PathChanged;
							this.m_Path.OnDelete += PathDeleted;
						}
						if (_sendEvents)
							Throw_OnChange("Path");
					}
						}
			}
		}

		/// <summary>
		/// Works like Copy, but each differing field is recorded in _changeList for the caller
		/// instead of raising an event here.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);

			GMRPathLayer_Model copyModel = _copyModel as GMRPathLayer_Model;
			if (copyModel != null)
			{
								if (this.m_pathId != copyModel.m_pathId)
				{
					this.m_pathId = copyModel.m_pathId;
					_changeList.Add(new ModelPropertyChange(this, "pathId"));
				}
								if (this.m_colour != copyModel.m_colour)
				{
					this.m_colour = copyModel.m_colour;
					_changeList.Add(new ModelPropertyChange(this, "colour"));
				}
							}
		}

		/// <summary>
		/// Gets a list of models that are owned by this model.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			// Nothing is added to the base list; the referenced path controller is not included.
			List<ModelBase> ownedModels = base.AllSubMVCModels();


			return ownedModels;
		}

        #endregion

        #region Properties

        #region pathId
		
		/// <summary>
		/// new Guid() equals Guid.Empty, which is the value LinkProperties writes when there is no
		/// path.
		/// </summary>
		private Guid m_pathId = new Guid();
		
		[DataMember]
		public Guid pathId {get{
				return (Guid)GetConfigProperty("pathId", m_pathId);
		}
		set{ 
			if (!m_locked && !m_deleted)
			{
				// The setter compares against the effective value. An explicit set turns
				// inheritance off first, and the "pathId" event then lets the LinkProperties
				// handler look up the matching Path.
				if (!(ComparePropertyValue(value, this.pathId)))
				{
						if (inheritLayerSettings)
							inheritLayerSettings = false;
						this.SetConfigProperty<Guid>("pathId", value, ref m_pathId);
					Throw_OnChange("pathId");
				}
			}
		}}
		#endregion
		#region parentLayer

		/// <summary>
		/// Reads the base class's parentLayer through `parent` (which is this) and casts it. The
		/// result is null when the base value is not a GMRPathLayer_View. The setter writes back
		/// through the same base property.
		/// </summary>
		public new GMRPathLayer_View parentLayer{ get{ return parent.parentLayer as GMRPathLayer_View ;} set{ 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.parentLayer)))
				{
										parent.parentLayer = value;
				}
			}
		}}
		#endregion
		#region Path

		private GMPath_Controller m_Path = null;

		/// <summary>
		/// While inheriting with a parent, returns the parent's path; otherwise returns the local
		/// reference.
		/// </summary>
		public GMPath_Controller Path { get {
				if(inheritLayerSettings && this.parentLayer != null)
					return this.parentLayer.Path;
				return (GMPath_Controller)GetConfigProperty("Path", m_Path);
		  } set{
			if (!m_locked && !m_deleted)
			{
				// Turns inheritance off and moves the OnChange/OnDelete subscriptions to the new
				// controller. It also raises kind, closed and precision, because those are read
				// through Path and may now differ.
				if (!(ComparePropertyValue(value, this.Path)))
				{
										if (inheritLayerSettings)
						inheritLayerSettings = false;
					    if(m_Path != null)
						{
							m_Path.OnChange -= Layer_PathChanged;
							m_Path.OnDelete -= PathDeleted;
						}

						m_Path = value;

						if(m_Path != null)
						{
							m_Path.OnChange += Layer_PathChanged;
							m_Path.OnDelete += PathDeleted;
						}

						Dirty = true;
						Throw_OnChange("Path");
						Throw_OnChange("kind");
						Throw_OnChange("closed");
						Throw_OnChange("precision");
				}
			}
		  }}

        private void PathChanged(object _sender, string _property)
        {
            if(!m_deleted)
				Throw_OnChange("Path."+_property);
		}
		/// <summary>
		/// Clearing Path through its setter unhooks the deleted controller. When not inheriting,
		/// the LinkProperties handler then sets pathId to Guid.Empty.
		/// </summary>
		private void PathDeleted(object _sender)
		{
			Path = null;
		}
        #endregion
        #region kind
        /// <summary>
        /// Reads 0 when there is no path; a set with no path does nothing. Any change event comes
        /// from the path itself and is relayed by Layer_PathChanged.
        /// </summary>
        public int kind { get { if(Path == null) return 0;
		  return Path.kind; } set{ if(!m_locked && !m_deleted)
			    {
				if(!(ComparePropertyValue(value, this.kind)) && Path != null) {
						Path.kind = value;} } } } 
		#endregion
		#region closed
		/// <summary>
		/// Reads false when there is no path; otherwise it forwards to Path.closed like kind.
		/// </summary>
		public bool closed { get { if(Path == null) return false;
		  return Path.closed; } set{ if(!m_locked && !m_deleted)
			    {
				if(!(ComparePropertyValue(value, this.closed)) && Path != null) {
						Path.closed = value;} } } } 
		#endregion
		#region precision
		/// <summary>
		/// Reads 0 when there is no path; otherwise it forwards to Path.precision like kind.
		/// </summary>
		public int precision { get { if(Path == null) return 0;
		  return Path.precision; } set{ if(!m_locked && !m_deleted)
			    {
				if(!(ComparePropertyValue(value, this.precision)) && Path != null) {
						Path.precision = value;} } } } 
		#endregion
		#region colour
		
		/// <summary>
		/// Unlike pathId, setting colour does not switch off inheritLayerSettings.
		/// </summary>
		private Colour m_colour = Colour.Red;
		
		[DataMember]
		public Colour colour {get{
			return (Colour)GetConfigProperty("colour", m_colour);
		}		set{	 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.colour)))
				{
						this.SetConfigProperty<Colour>("colour", value, ref m_colour);
					Throw_OnChange("colour");
				}
			}
		}}
		#endregion
		/// <summary>
		/// Created on first access through CreateAccess.
		/// </summary>
		public new GMRPathLayer_Controller controller { get
			  
			{ 
				if (m_controller == null)
					CreateController();
				return m_controller as GMRPathLayer_Controller;
			}
		}
        public new GMRPathLayer_View view { get
					{ 
				if (m_view == null)
					CreateView();
				return m_view as GMRPathLayer_View;
			}
		}
                        public System.Type parentType {  get {  return typeof(GMRLayer_Model);  }  }
        /// <summary>
        /// Returns this typed as the base model, so parentLayer reaches the base property instead
        /// of the `new` one.
        /// </summary>
        public GMRLayer_Model parent {  get {  return this;  }  }
        #endregion

        #region Construction

        protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMRPathLayer_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMRPathLayer_View));
		}

        #endregion

        #region Destruction

        /// <summary>
        /// The destruction overrides add nothing beyond the base calls.
        /// </summary>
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

        #region Config System
        
                internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

        internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
		}
		
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

        /// <summary>
        /// Assigns m_Path directly from pathId, so no change event fires and inheritance is
        /// untouched. LinkProperties runs here only when m_loaded is false, and base.Finalise comes
        /// last.
        /// </summary>
        public override void Finalise()
        {
            m_Path = ResourceManager.RetrieveResourceController<GMPath_Controller>(pathId);
            if(m_Path != null)
			{
				m_Path.OnChange += Layer_PathChanged;
				m_Path.OnDelete += PathDeleted;
			}
			if(!m_loaded)
				LinkProperties();
			base.Finalise();
        }
		private void LinkProperties()
		{
			// Syncs Path and pathId only when not inheriting. Example: setting Path to a
			// controller with id X raises "Path", which sets pathId to X. That raises "pathId",
			// whose lookup finds the same controller, so the ReferenceEquals check ends the loop.
			OnChange += delegate(object _sender, string _property) {
				if(!inheritLayerSettings)
				{
					if("Path" == _property)
					{
						Guid newId = Path != null ? Path.id : Guid.Empty;
						if(newId != pathId)
							pathId = newId;
					}
					else if ("pathId" == _property)
					{
						// If no GMPath_Model has this id, the controller is null and Path is
						// cleared.
						GMPath_Model model = IDE.ms_ModelManager.FindObject<GMPath_Model>(pathId);
						GMPath_Controller controller = model == null ? null : model.controller;
						if(ReferenceEquals(controller, Path) == false)
							Path = controller;
					}
				}
			};
		}

		public new GMRPathLayer_Model Clone()
		{
			return (GMRPathLayer_Model)base.Clone();
		}

        #endregion

		/// <summary>
		/// Ignores senders other than the current Path. kind, closed and precision are re-raised
		/// under their own names because this layer exposes them; every change is also raised as
		/// "Path." plus the name.
		/// </summary>
		public void Layer_PathChanged(object _sender, string _name)
		{
			if (_sender == Path)
			{
				if (_name == "kind" || _name == "closed" || _name == "precision")
					Throw_OnChange(_name);
				Throw_OnChange("Path."+_name);
			}
		}
    }
}
