/*
 * Holds the project's main options as a data-contract model: identity strings, an integer speed,
 * flags, two colours, addon strings, and two nested sub-models for graphics and audio options.
 * Every configurable property except option_dndproject reads through GetConfigProperty, passing
 * its backing field, and writes through SetConfigProperty. A write only happens when the model is
 * neither locked nor deleted and the value differs, and it then raises a change notification named
 * after the property. Copy and OverwriteWithModel move backing fields from another model of this
 * type, and the lifecycle, dirty, registration and config-delta hooks forward to the two
 * sub-models. Finalise fills null defaults and defers the GUID and speed checks until the project
 * has loaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using Newtonsoft.Json;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMMainOptions_Model : GMOptionsBase_Model
    {
        /// <summary>
        /// Parsed anew on each access. Only the two constructors that build a fresh model assign it
        /// to m_mvcversion; the clone constructor leaves the version to its base constructor.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.1"); } }
        #region public methods
        #region get controller and view to access public members/methods
        /// <summary>
        /// Created lazily on first access. Because the cast uses "as", the property returns null if
        /// CreateController produced an object that is not a GMMainOptions_Controller.
        /// </summary>
        public GMMainOptions_Controller controller
        {
            get
            {
                if (m_controller == null)
                    CreateController();
                return m_controller as GMMainOptions_Controller;
            }
        }
        /// <summary>
        /// Created lazily through CreateView, like the controller. The "as" cast yields null for
        /// any other view type.
        /// </summary>
        public GMMainOptions_View view
        {
            get
            {
                if (m_view == null)
                    CreateView();
                return m_view as GMMainOptions_View;
            }
        }
        /// <summary>
        /// Always reports the base model type, whatever the runtime type of this instance.
        /// </summary>
        public Type parentType
        {
            get
            {
                return typeof(GMOptionsBase_Model);
            }
        }
        /// <summary>
        /// Returns this same instance as its base type; no new object is created.
        /// </summary>
        public GMOptionsBase_Model parent
        {
            get
            {
                return this as GMOptionsBase_Model;
            }
        }

        #endregion

        /// <summary>
        /// A data contract with eight members, seven flags and one path string, all internal with
        /// DataMember attributes.
        /// </summary>
        [DataContract]
        internal class OriginalFormat
        {
            #region StandardConfigData
            [DataMember] internal bool option_shortcircuit { get; set; }
            [DataMember] internal bool option_use_fast_collision { get; set; }
            [DataMember] internal bool option_displayerrors { get; set; }
            [DataMember] internal bool option_writeerrors { get; set; }
            [DataMember] internal bool option_aborterrors { get; set; }
            [DataMember] internal bool option_variableerrors { get; set; }
            [DataMember] internal bool option_argumenterrors { get; set; }
            [DataMember] internal string option_steam_sdk_path { get; set; }
            #endregion
        }
		
		#region Configurable Properties
		/// <summary>
		/// Has no backing field and no DataMember attribute, so it is never serialised with this
		/// model. It reads and writes the project controller's flag directly.
		/// </summary>
		public Boolean option_dndproject
        {
			get { return ResourceManager.ProjectController.IsDnDProject; }
			set
			{
            	// This is the guard every setter uses. While the model is locked or deleted, an
            	// assignment is dropped without error, and an equal value raises no change event.
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_dndproject))
            	{
					ResourceManager.ProjectController.IsDnDProject = value;
				
					Throw_OnChange("option_dndproject");
            	}
        	}
        }
		/// <summary>
		/// Starts empty. The project-loaded handler registered in Finalise replaces an empty value
		/// with a newly generated GUID string.
		/// </summary>
		private string m_option_gameguid = "";
		[DataMember]
		public String option_gameguid
        {
			// The backing field is passed as the fallback value, and the result is cast back to
			// string.
			get { return (String)(GetConfigProperty("option_gameguid", m_option_gameguid)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_gameguid))
            	{
					SetConfigProperty("option_gameguid", value, ref m_option_gameguid);
				
					Throw_OnChange("option_gameguid");
            	}
        	}
        }
		private string m_option_gameid = "";
		[DataMember]
		public String option_gameid
        {
			get { return (String)(GetConfigProperty("option_gameid", m_option_gameid)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_gameid))
            	{
					SetConfigProperty("option_gameid", value, ref m_option_gameid);
				
					Throw_OnChange("option_gameid");
            	}
        	}
        }
		/// <summary>
		/// Defaults to 60. A stored 0 is later corrected by Finalise's project-loaded handler to 60
		/// or 30, depending on whether a GUID already existed.
		/// </summary>
		private int m_option_game_speed = (int)60;
		[DataMember]
		public Int32 option_game_speed
        {
			get { return (Int32)(GetConfigProperty("option_game_speed", m_option_game_speed)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_game_speed))
            	{
					SetConfigProperty("option_game_speed", value, ref m_option_game_speed);
				
					Throw_OnChange("option_game_speed");
            	}
        	}
        }
		private bool m_option_mips_for_3d_textures;
		[DataMember]
		public Boolean option_mips_for_3d_textures
        {
			get { return (Boolean)(GetConfigProperty("option_mips_for_3d_textures", m_option_mips_for_3d_textures)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_mips_for_3d_textures))
            	{
					SetConfigProperty("option_mips_for_3d_textures", value, ref m_option_mips_for_3d_textures);
				
					Throw_OnChange("option_mips_for_3d_textures");
            	}
        	}
        }
		/// <summary>
		/// Finalise reassigns this same default through the setter if the property reads as null.
		/// </summary>
		private SolbeTec.Core.Utils.Colour m_option_draw_colour = new SolbeTec.Core.Utils.Colour("#ffffffff");
		[DataMember]
		public SolbeTec.Core.Utils.Colour option_draw_colour
        {
			get { return (SolbeTec.Core.Utils.Colour)(GetConfigProperty("option_draw_colour", m_option_draw_colour)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_draw_colour))
            	{
					SetConfigProperty("option_draw_colour", value, ref m_option_draw_colour);
				
					Throw_OnChange("option_draw_colour");
            	}
        	}
        }
		/// <summary>
		/// Like the draw colour, Finalise restores this default when the value is null.
		/// </summary>
		private SolbeTec.Core.Utils.Colour m_option_window_colour = new SolbeTec.Core.Utils.Colour("#000000ff");
		[DataMember]
		public SolbeTec.Core.Utils.Colour option_window_colour
        {
			get { return (SolbeTec.Core.Utils.Colour)(GetConfigProperty("option_window_colour", m_option_window_colour)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_window_colour))
            	{
					SetConfigProperty("option_window_colour", value, ref m_option_window_colour);
				
					Throw_OnChange("option_window_colour");
            	}
        	}
        }
		/// <summary>
		/// Kept as a string rather than a number. Finalise resets a null, empty or whitespace value
		/// to "0".
		/// </summary>
		private string m_option_steam_app_id = "0";
		[DataMember]
		public String option_steam_app_id
        {
			get { return (String)(GetConfigProperty("option_steam_app_id", m_option_steam_app_id)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_steam_app_id))
            	{
					SetConfigProperty("option_steam_app_id", value, ref m_option_steam_app_id);
				
					Throw_OnChange("option_steam_app_id");
            	}
        	}
        }
		private bool m_option_sci_usesci;
		[DataMember]
		public Boolean option_sci_usesci
        {
			get { return (Boolean)(GetConfigProperty("option_sci_usesci", m_option_sci_usesci)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_sci_usesci))
            	{
					SetConfigProperty("option_sci_usesci", value, ref m_option_sci_usesci);
				
					Throw_OnChange("option_sci_usesci");
            	}
        	}
        }
		private string m_option_author = "";
		[DataMember]
		public String option_author
        {
			get { return (String)(GetConfigProperty("option_author", m_option_author)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_author))
            	{
					SetConfigProperty("option_author", value, ref m_option_author);
				
					Throw_OnChange("option_author");
            	}
        	}
        }
		private string m_option_lastchanged = "";
		[DataMember]
		public String option_lastchanged
        {
			get { return (String)(GetConfigProperty("option_lastchanged", m_option_lastchanged)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_lastchanged))
            	{
					SetConfigProperty("option_lastchanged", value, ref m_option_lastchanged);
				
					Throw_OnChange("option_lastchanged");
            	}
        	}
        }
		/// <summary>
		/// Finalise turns a null value into an empty string, so readers after Finalise see ""
		/// rather than null.
		/// </summary>
		private string m_addon_amazon_apis = "";
		[DataMember]
		public String addon_amazon_apis
        {
			get { return (String)(GetConfigProperty("addon_amazon_apis", m_addon_amazon_apis)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, addon_amazon_apis))
            	{
					SetConfigProperty("addon_amazon_apis", value, ref m_addon_amazon_apis);
				
					Throw_OnChange("addon_amazon_apis");
            	}
        	}
        }
		/// <summary>
		/// Receives the same null-to-empty treatment in Finalise as addon_amazon_apis.
		/// </summary>
		private string m_addon_google_play_services = "";
		[DataMember]
		public String addon_google_play_services
        {
			get { return (String)(GetConfigProperty("addon_google_play_services", m_addon_google_play_services)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, addon_google_play_services))
            	{
					SetConfigProperty("addon_google_play_services", value, ref m_addon_google_play_services);
				
					Throw_OnChange("addon_google_play_services");
            	}
        	}
        }
		/// <summary>
		/// A nested model that this model's hooks treat as owned: they register, dirty-check,
		/// finalise, delete, destroy and dispose it. Every hook here checks it for null before use.
		/// </summary>
		private GMGraphicsOptions_Model m_graphics_options;
		[DataMember]
		public GMGraphicsOptions_Model graphics_options
        {
			get { return (GMGraphicsOptions_Model)(GetConfigProperty("graphics_options", m_graphics_options)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, graphics_options))
            	{
					SetConfigProperty("graphics_options", value, ref m_graphics_options);
				
					Throw_OnChange("graphics_options");
            	}
        	}
        }
		/// <summary>
		/// Handled exactly like graphics_options by every forwarding hook, and always visited after
		/// it.
		/// </summary>
		private GMAudioOptions_Model m_audio_options;
		[DataMember]
		public GMAudioOptions_Model audio_options
        {
			get { return (GMAudioOptions_Model)(GetConfigProperty("audio_options", m_audio_options)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, audio_options))
            	{
					SetConfigProperty("audio_options", value, ref m_audio_options);
				
					Throw_OnChange("audio_options");
            	}
        	}
        }
		private bool m_option_spine_licence;
		[DataMember]
		public Boolean option_spine_licence
        {
			get { return (Boolean)(GetConfigProperty("option_spine_licence", m_option_spine_licence)); }
			set
			{
            	if(!m_locked && !m_deleted && !ComparePropertyValue(value, option_spine_licence))
            	{
					SetConfigProperty("option_spine_licence", value, ref m_option_spine_licence);
				
					Throw_OnChange("option_spine_licence");
            	}
        	}
        }
		#endregion

        /// <summary>
        /// Instantiates a new model in the simulator
        /// </summary>
        public GMMainOptions_Model()
        {
			// The parameterless constructor stamps the model name and the latest version, so a new
			// model is created at version 1.1.
			m_modelName = "GMMainOptions";
			m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// This constructor is called when a new TreeNode is created (either in making a new resource, or loading from disk at game open, copy/paste)
        /// </summary>
        public GMMainOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
			// The same stamping applies to models created for a new tree node, whether new, loaded
			// or pasted.
			m_modelName = "GMMainOptions";
			m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Sets only the model name; the version is whatever the base clone constructor leaves in
        /// place.
        /// </summary>
        public GMMainOptions_Model(Guid _id, ModelManager _pModelManager, GMMainOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
			m_modelName = "GMMainOptions";
        }

        /// <summary>
        /// This function copies the input model into this model
        /// </summary>
        /// <param name="_copyModel">The model to copy</param>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
			// Copies the base state first. If _copyModel is not a GMMainOptions_Model, only that
			// base state is copied and the block below is skipped.
			base.Copy(_copyModel, _sendEvents);
			GMMainOptions_Model copyModel = _copyModel as GMMainOptions_Model;
			if(copyModel != null)
			{
				// Each field is compared with != and assigned only when it differs. That way a
				// change event fires only for fields that actually changed, and none fire when
				// _sendEvents is false.
				if(m_option_gameguid != copyModel.m_option_gameguid)
				{
					m_option_gameguid = copyModel.m_option_gameguid;
					if(_sendEvents)
					{
						Throw_OnChange("option_gameguid");
					}
				}
				if(m_option_gameid != copyModel.m_option_gameid)
				{
					m_option_gameid = copyModel.m_option_gameid;
					if(_sendEvents)
					{
						Throw_OnChange("option_gameid");
					}
				}
				if(m_option_game_speed != copyModel.m_option_game_speed)
				{
					m_option_game_speed = copyModel.m_option_game_speed;
					if(_sendEvents)
					{
						Throw_OnChange("option_game_speed");
					}
				}
				if(m_option_mips_for_3d_textures != copyModel.m_option_mips_for_3d_textures)
				{
					m_option_mips_for_3d_textures = copyModel.m_option_mips_for_3d_textures;
					if(_sendEvents)
					{
						Throw_OnChange("option_mips_for_3d_textures");
					}
				}
				if(m_option_draw_colour != copyModel.m_option_draw_colour)
				{
					m_option_draw_colour = copyModel.m_option_draw_colour;
					if(_sendEvents)
					{
						Throw_OnChange("option_draw_colour");
					}
				}
				if(m_option_window_colour != copyModel.m_option_window_colour)
				{
					m_option_window_colour = copyModel.m_option_window_colour;
					if(_sendEvents)
					{
						Throw_OnChange("option_window_colour");
					}
				}
				if(m_option_steam_app_id != copyModel.m_option_steam_app_id)
				{
					m_option_steam_app_id = copyModel.m_option_steam_app_id;
					if(_sendEvents)
					{
						Throw_OnChange("option_steam_app_id");
					}
				}
				if(m_option_sci_usesci != copyModel.m_option_sci_usesci)
				{
					m_option_sci_usesci = copyModel.m_option_sci_usesci;
					if(_sendEvents)
					{
						Throw_OnChange("option_sci_usesci");
					}
				}
				if(m_option_author != copyModel.m_option_author)
				{
					m_option_author = copyModel.m_option_author;
					if(_sendEvents)
					{
						Throw_OnChange("option_author");
					}
				}
				if(m_option_lastchanged != copyModel.m_option_lastchanged)
				{
					m_option_lastchanged = copyModel.m_option_lastchanged;
					if(_sendEvents)
					{
						Throw_OnChange("option_lastchanged");
					}
				}
				if(m_addon_amazon_apis != copyModel.m_addon_amazon_apis)
				{
					m_addon_amazon_apis = copyModel.m_addon_amazon_apis;
					if(_sendEvents)
					{
						Throw_OnChange("addon_amazon_apis");
					}
				}
				if(m_addon_google_play_services != copyModel.m_addon_google_play_services)
				{
					m_addon_google_play_services = copyModel.m_addon_google_play_services;
					if(_sendEvents)
					{
						Throw_OnChange("addon_google_play_services");
					}
				}
				if(m_graphics_options != copyModel.m_graphics_options)
				{
					// The sub-model is cloned, so after Copy this model owns its own instance.
					// OverwriteWithModel instead assigns the reference, leaving both models
					// sharing one instance.
					m_graphics_options = copyModel.m_graphics_options.Clone();
					if(_sendEvents)
					{
						Throw_OnChange("graphics_options");
					}
				}
				if(m_audio_options != copyModel.m_audio_options)
				{
					m_audio_options = copyModel.m_audio_options.Clone();
					if(_sendEvents)
					{
						Throw_OnChange("audio_options");
					}
				}
				if(m_option_spine_licence != copyModel.m_option_spine_licence)
				{
					m_option_spine_licence = copyModel.m_option_spine_licence;
					if(_sendEvents)
					{
						Throw_OnChange("option_spine_licence");
					}
				}
			}
        }
        /// <summary>
        /// Mirrors Copy without raising events. Each changed field appends a ModelPropertyChange to
        /// _changeList, which lets the caller dispatch the notifications. For example, if only the
        /// speed and author differ, two entries are added.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
			base.OverwriteWithModel(_copyModel,  _changeList);
			GMMainOptions_Model copyModel = _copyModel as GMMainOptions_Model;
			if(copyModel != null)
			{
				if(m_option_gameguid != copyModel.m_option_gameguid)
				{
					m_option_gameguid = copyModel.m_option_gameguid;
					_changeList.Add(new ModelPropertyChange(this, "option_gameguid"));
				}
				if(m_option_gameid != copyModel.m_option_gameid)
				{
					m_option_gameid = copyModel.m_option_gameid;
					_changeList.Add(new ModelPropertyChange(this, "option_gameid"));
				}
				if(m_option_game_speed != copyModel.m_option_game_speed)
				{
					m_option_game_speed = copyModel.m_option_game_speed;
					_changeList.Add(new ModelPropertyChange(this, "option_game_speed"));
				}
				if(m_option_mips_for_3d_textures != copyModel.m_option_mips_for_3d_textures)
				{
					m_option_mips_for_3d_textures = copyModel.m_option_mips_for_3d_textures;
					_changeList.Add(new ModelPropertyChange(this, "option_mips_for_3d_textures"));
				}
				if(m_option_draw_colour != copyModel.m_option_draw_colour)
				{
					m_option_draw_colour = copyModel.m_option_draw_colour;
					_changeList.Add(new ModelPropertyChange(this, "option_draw_colour"));
				}
				if(m_option_window_colour != copyModel.m_option_window_colour)
				{
					m_option_window_colour = copyModel.m_option_window_colour;
					_changeList.Add(new ModelPropertyChange(this, "option_window_colour"));
				}
				if(m_option_steam_app_id != copyModel.m_option_steam_app_id)
				{
					m_option_steam_app_id = copyModel.m_option_steam_app_id;
					_changeList.Add(new ModelPropertyChange(this, "option_steam_app_id"));
				}
				if(m_option_sci_usesci != copyModel.m_option_sci_usesci)
				{
					m_option_sci_usesci = copyModel.m_option_sci_usesci;
					_changeList.Add(new ModelPropertyChange(this, "option_sci_usesci"));
				}
				if(m_option_author != copyModel.m_option_author)
				{
					m_option_author = copyModel.m_option_author;
					_changeList.Add(new ModelPropertyChange(this, "option_author"));
				}
				if(m_option_lastchanged != copyModel.m_option_lastchanged)
				{
					m_option_lastchanged = copyModel.m_option_lastchanged;
					_changeList.Add(new ModelPropertyChange(this, "option_lastchanged"));
				}
				if(m_addon_amazon_apis != copyModel.m_addon_amazon_apis)
				{
					m_addon_amazon_apis = copyModel.m_addon_amazon_apis;
					_changeList.Add(new ModelPropertyChange(this, "addon_amazon_apis"));
				}
				if(m_addon_google_play_services != copyModel.m_addon_google_play_services)
				{
					m_addon_google_play_services = copyModel.m_addon_google_play_services;
					_changeList.Add(new ModelPropertyChange(this, "addon_google_play_services"));
				}
				if(m_graphics_options != copyModel.m_graphics_options)
				{
					// Assigns the reference without cloning, so both models share the same
					// graphics sub-model afterwards.
					m_graphics_options = copyModel.m_graphics_options;
					_changeList.Add(new ModelPropertyChange(this, "graphics_options"));
				}
				if(m_audio_options != copyModel.m_audio_options)
				{
					m_audio_options = copyModel.m_audio_options;
					_changeList.Add(new ModelPropertyChange(this, "audio_options"));
				}
				if(m_option_spine_licence != copyModel.m_option_spine_licence)
				{
					m_option_spine_licence = copyModel.m_option_spine_licence;
					_changeList.Add(new ModelPropertyChange(this, "option_spine_licence"));
				}
			}
        }
		/// <summary>
		/// Starts from the base list, then appends the graphics model followed by all its
		/// descendants, then the audio model and its descendants, giving a depth-first order.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> models = base.AllSubMVCModels();
			if(m_graphics_options != null)
			{
				models.Add(m_graphics_options);
				models.AddRange(m_graphics_options.AllSubMVCModels());
			}
			if(m_audio_options != null)
			{
				models.Add(m_audio_options);
				models.AddRange(m_audio_options.AllSubMVCModels());
			}
			return models;
		}
        /// <summary>
        /// Passes the concrete controller type to CreateAccess; the controller getter casts the
        /// result.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMMainOptions_Controller));
        }
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMMainOptions_View));
        }
        /// <summary>
        /// Deletes both sub-models before the base method runs. The Destroy and Dispose hooks below
        /// follow the same order.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
			if(m_graphics_options != null)
			{
				m_graphics_options.Delete();
			}
			if(m_audio_options != null)
			{
				m_audio_options.Delete();
			}
            base.DeleteMVCObjectReferences();
        }
        /// <summary>
        /// Destroys the graphics model, then the audio model, then runs the base step.
        /// </summary>
        internal override void DestroyMVCObjectReferences()
        {
			if(m_graphics_options != null)
			{
				m_graphics_options.Destroy();
			}
			if(m_audio_options != null)
			{
				m_audio_options.Destroy();
			}
            base.DestroyMVCObjectReferences();
        }
        /// <summary>
        /// Disposes each non-null sub-model before the base step.
        /// </summary>
        internal override void DisposeMVCObjectReferences()
        {
			if(m_graphics_options != null)
			{
				m_graphics_options.Dispose();
			}
			if(m_audio_options != null)
			{
				m_audio_options.Dispose();
			}
            base.DisposeMVCObjectReferences();
        }
        /// <summary>
        /// Adds nothing to the base; the sub-models get no separate push here.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }
        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }
#region Configs
		/// <summary>
		/// Invokes the given method by reflection on each non-null sub-model with the same
		/// arguments. It reads the properties rather than the backing fields, so the values go
		/// through GetConfigProperty.
		/// </summary>
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
			if(graphics_options != null)
			{
				_method.Invoke(graphics_options, _params);
			}
			if(audio_options != null)
			{
				_method.Invoke(audio_options, _params);
			}
		}
		/// <summary>
		/// Both sub-models absorb their deltas into the same dictionary, keyed first by string and
		/// then by Guid.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if(graphics_options != null)
			{
				graphics_options.AbsorbConfigDeltas(_configDeltas);
			}
			if(audio_options != null)
			{
				audio_options.AbsorbConfigDeltas(_configDeltas);
			}
		}
#endregion
        #region DirtyChecks
         /// <summary>
         /// Short-circuits: the first dirty sub-model returns true, and the base check runs only
         /// when neither sub-model reports dirty.
         /// </summary>
         protected override bool CheckSubMVCDirty()
        {
			if(m_graphics_options != null && m_graphics_options.CheckDirty())
			{
				return true;
			}
			if(m_audio_options != null && m_audio_options.CheckDirty())
			{
				return true;
			}
			return base.CheckSubMVCDirty();
        }
        /// <summary>
        /// Pushes the same flag down to both sub-models before the base, so clearing dirty here
        /// also clears it on the nested models.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
			if(m_graphics_options != null)
			{
				m_graphics_options.SetDirty(_dirty);
			}
			if(m_audio_options != null)
			{
				m_audio_options.SetDirty(_dirty);
			}
			base.SetSubMVCDirty(_dirty);
        }
        #endregion
        #region ModelManager sync
        /// <summary>
        /// Registers each sub-model with ModelManager and then recursively registers its
        /// descendants, all before the base registration.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
			if(m_graphics_options != null)
			{
				ModelManager.RegisterObject(m_graphics_options);
				m_graphics_options.RegisterSubMVCModels();
			}
			if(m_audio_options != null)
			{
				ModelManager.RegisterObject(m_audio_options);
				m_audio_options.RegisterSubMVCModels();
			}
			base.RegisterSubMVCModels();
        }
        /// <summary>
        /// Same order as registration, using ReregisterObject and ReregisterSubMVCModels.
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
			if(m_graphics_options != null)
			{
				ModelManager.ReregisterObject(m_graphics_options);
				m_graphics_options.ReregisterSubMVCModels();
			}
			if(m_audio_options != null)
			{
				ModelManager.ReregisterObject(m_audio_options);
				m_audio_options.ReregisterSubMVCModels();
			}
			base.ReregisterSubMVCModels();
        }
        #endregion
        /// <summary>
        /// Clears the named config's delta on each sub-model through its property getter, then on
        /// the base.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(string _config)
        {
			if(graphics_options != null)
			{
				graphics_options.ClearConfigDelta(_config);
			}
			if(audio_options != null)
			{
				audio_options.ClearConfigDelta(_config);
			}
			base.ClearSubMVCConfigDeltas(_config);
        }
		/// <summary>
		/// Defaults are applied through the property setters, so they are skipped while the model
		/// is locked or deleted, and each applied default raises a change event.
		/// </summary>
		public override void Finalise()
		{
            if(null == option_draw_colour)
            {
                option_draw_colour = new SolbeTec.Core.Utils.Colour("#ffffffff");
            }
            if(null == option_window_colour)
            {
                option_window_colour = new SolbeTec.Core.Utils.Colour("#000000ff");
            }
			if(addon_amazon_apis == null)
			{
				addon_amazon_apis = "";
			}
			if(addon_google_play_services == null)
			{
				addon_google_play_services = "";
			}
			//Register an event to check the game GUID and game speed once the project has loaded
			IDE.OnProjectLoaded += () =>
			{
				IDE.OnProjectLoaded.RemoveThis();
				// Runs only when the project-loaded event fires, after Finalise has returned. With
				// an empty GUID and speed 0, a GUID is created and the speed becomes 60. With an
				// existing GUID and speed 0, the speed becomes 30 instead.
				if (string.IsNullOrEmpty(option_gameguid))
				{
					option_gameguid = Guid.NewGuid().ToString();
					if(option_game_speed == 0)
						option_game_speed = 60;
				}
				if(option_game_speed == 0)
					option_game_speed = 30;
				// Forces the first texture group and the first audio group to target all
				// platforms. This indexes element 0 of each list and dereferences both sub-models
				// directly.
				if(graphics_options.textureGroups[0].targets != eTargetPlatforms.All)
				{
					graphics_options.textureGroups[0].targets = eTargetPlatforms.All;
				}
				if(audio_options.audioGroups[0].targets != eTargetPlatforms.All)
				{
					audio_options.audioGroups[0].targets = eTargetPlatforms.All;
				}
			};

			// Covers null, empty and whitespace values; (0).ToString() produces "0".
			if(string.IsNullOrWhiteSpace(option_steam_app_id))
			{
				option_steam_app_id = (0).ToString();
			}
			// Reassigns the flag it reads from the project controller, through the guarded setter.
			option_dndproject = ResourceManager.ProjectController.IsDnDProject;
			// Sub-models are finalised after this model's defaults and before the base Finalise.
			if(m_graphics_options != null)
			{
				m_graphics_options.Finalise();
			}
			if(m_audio_options != null)
			{
				m_audio_options.Finalise();
			}
			base.Finalise();
		}
		
        /// <summary>
        /// Hides the base Clone and casts its result with "as", so it returns null if the base
        /// produces another type.
        /// </summary>
        public new GMMainOptions_Model Clone()
        {
            return base.Clone() as GMMainOptions_Model;
        }
        #endregion
    }
}
