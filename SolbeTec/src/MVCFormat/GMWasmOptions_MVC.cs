/*
 * Holds the WebAssembly export options as a model, controller and view that share one model
 * instance. The model keeps seven option fields with defaults. Each getter reads through
 * GetConfigProperty with its key and backing field. Each setter is gated by the locked and deleted
 * flags and by an equality check, then writes through SetConfigProperty and raises a change event.
 * The controller exposes the same options, tagged for the inspector and preferences, and forwards
 * writes to the model; the view only reads them. Copy and OverwriteWithModel move field values
 * from another model, and Finalise and FixDeprecatedValues put empty or missing image paths back
 * to their defaults.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.MVC;
using SolbeTec.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.FileAPI;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// DataContractSerializer handles the [DataMember] properties, not the private fields, so
    /// serialising goes through the getters and deserialising through the setters, where the
    /// locked, deleted and equality checks still apply.
    /// </summary>
    [DataContract]
	public class GMWasmOptions_Model : GMOptionsBase_Model
    {
		/// <summary>
		/// Parsed anew on each read; the two non-clone constructors stamp it into m_mvcversion,
		/// while the clone constructor leaves the version to the base constructor.
		/// </summary>
		internal static MVCVersion LatestMVCVersion
		{
			get
			{
				return MVCVersion.Parse("1.1");
			}
		}

		#region Accessors

		/*
		 *  Accessors 
		 */
		public GMWasmOptions_Controller controller
		{
			get
			{
				// The controller is built lazily on first access; CreateController fills
				// m_controller, and the `as` cast yields null if the stored object is of another
				// type.
				if (m_controller == null)
				{
					this.CreateController();
				}
				return m_controller as GMWasmOptions_Controller;
			}
		}
		public GMWasmOptions_View view
		{
			get
			{
				// Same lazy pattern as the controller, through CreateView.
				if (m_view == null)
				{
					this.CreateView();
				}
				return m_view as GMWasmOptions_View;
			}
		}
		#endregion

		#region Parents

		/*
		 *  Parents  
		 */
		public Type parentType { get { return typeof(GMOptionsBase_Model); } }
		/// <summary>
		/// Returns this object typed as the base model, so callers reach base members through the
		/// same instance.
		/// </summary>
		public GMOptionsBase_Model parent { get { return this; } }
        #endregion

        #region Properties

		/*
		 *  Properties 
		 */
		private string m_option_wasm_game_name = "${project_name}";
        [DataMember]
		public string option_wasm_game_name
		{
			get
			{
				return (string)GetConfigProperty("option_wasm_game_name", m_option_wasm_game_name);
			}
            set
            {
				// Setter order matters: a locked or deleted model ignores the write, and so does a
				// value equal to the current one, read through the getter, so re-assigning an
				// unchanged value raises no event. Only a real change reaches SetConfigProperty,
				// which receives the field by ref, and then Throw_OnChange.
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_game_name))
				{
					SetConfigProperty<string>("option_wasm_game_name", value, ref m_option_wasm_game_name);
					this.Throw_OnChange("option_wasm_game_name");
				}
			}
		}

		/// <summary>
		/// Each model gets its own default BuildVersion instance, created at field initialisation.
		/// </summary>
		private BuildVersion m_option_wasm_version = new BuildVersion();
        [DataMember]
		public BuildVersion option_wasm_version
		{
			get
			{
				return (BuildVersion)GetConfigProperty("option_wasm_version", m_option_wasm_version);
			}
            set
            {
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_version))
				{
					SetConfigProperty<BuildVersion>("option_wasm_version", value, ref m_option_wasm_version);
					this.Throw_OnChange("option_wasm_version");
				}
			}
		}

		/// <summary>
		/// Same relative path that Finalise and FixDeprecatedValues restore when the splash path is
		/// blank or the file is not found.
		/// </summary>
		private string m_option_wasm_splash_screen = "${base_options_dir}\\wasm\\splash.png";
        [DataMember]
		public string option_wasm_splash_screen
		{
			get
			{
				return (string)GetConfigProperty("option_wasm_splash_screen", m_option_wasm_splash_screen);
			}
            set
            {
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_splash_screen))
				{
					SetConfigProperty<string>("option_wasm_splash_screen", value, ref m_option_wasm_splash_screen);
					this.Throw_OnChange("option_wasm_splash_screen");
				}
			}
		}

		private bool m_option_wasm_interpolate_pixels = true;
        [DataMember]
		public bool option_wasm_interpolate_pixels
		{
			get
			{
				return (bool)GetConfigProperty("option_wasm_interpolate_pixels", m_option_wasm_interpolate_pixels);
			}
            set
            {
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_interpolate_pixels))
				{
					SetConfigProperty<bool>("option_wasm_interpolate_pixels", value, ref m_option_wasm_interpolate_pixels);
					this.Throw_OnChange("option_wasm_interpolate_pixels");
				}
			}
		}

		/// <summary>
		/// Stored as an int, while the controller presents it as a two-entry enum preference.
		/// </summary>
		private int m_option_wasm_scale = 0;
        [DataMember]
		public int option_wasm_scale
		{
			get
			{
				return (int)GetConfigProperty("option_wasm_scale", m_option_wasm_scale);
			}
            set
            {
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_scale))
				{
					SetConfigProperty<int>("option_wasm_scale", value, ref m_option_wasm_scale);
					this.Throw_OnChange("option_wasm_scale");
				}
			}
		}

		/// <summary>
		/// Default matches one of the entries listed in the controller's texture page preference.
		/// </summary>
		private string m_option_wasm_texture_page = "2048x2048";
        [DataMember]
		public string option_wasm_texture_page
		{
			get
			{
				return (string)GetConfigProperty("option_wasm_texture_page", m_option_wasm_texture_page);
			}
            set
            {
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_texture_page))
				{
					SetConfigProperty<string>("option_wasm_texture_page", value, ref m_option_wasm_texture_page);
					this.Throw_OnChange("option_wasm_texture_page");
				}
			}
		}

		/// <summary>
		/// Same path that Finalise and FixDeprecatedValues restore for a blank or missing icon.
		/// </summary>
		private string m_option_wasm_icon = "${base_options_dir}\\wasm\\icon.png";
        [DataMember]
		public string option_wasm_icon
		{
			get
			{
				return (string)GetConfigProperty("option_wasm_icon", m_option_wasm_icon);
			}
            set
            {
				if (!m_locked && !m_deleted && !this.ComparePropertyValue(value, option_wasm_icon))
				{
					SetConfigProperty<string>("option_wasm_icon", value, ref m_option_wasm_icon);
					this.Throw_OnChange("option_wasm_icon");
				}
			}
		}
		#endregion

		#region Model

		/*
		 *  Model 
		 */
		public GMWasmOptions_Model()
			: base()
		{
			// Identifies this model type by name; the field defaults above supply every option
			// value.
			m_modelName = "GMWasmOptions";
			m_mvcversion = LatestMVCVersion;
		}
		public GMWasmOptions_Model(Guid _id, ModelManager _pModelManager)
			: base(_id, _pModelManager)
		{
			m_modelName = "GMWasmOptions";
			m_mvcversion = LatestMVCVersion;
		}
		/// <summary>
		/// Clone constructor: the base copies from _cloneModel, and only the model name is set
		/// here.
		/// </summary>
		public GMWasmOptions_Model(Guid _id, ModelManager _pModelManager, GMWasmOptions_Model _cloneModel)
			: base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMWasmOptions";
		}
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base state is copied first, then each wasm field. Fields are written directly, so
			// the locked and deleted checks and SetConfigProperty are bypassed. A change event
			// fires per differing field only when _sendEvents is true. If _copyModel is not a
			// GMWasmOptions_Model, only the base copy happens.
			base.Copy(_copyModel, _sendEvents);

			GMWasmOptions_Model copyModel = _copyModel as GMWasmOptions_Model;
			if (copyModel != null)
			{
				// String != compares contents, so an equal string from the other model leaves the
				// field alone and raises no event.
				if (this.m_option_wasm_game_name != copyModel.m_option_wasm_game_name)
				{
					this.m_option_wasm_game_name = copyModel.m_option_wasm_game_name;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_game_name");
					}
				}
				// BuildVersion is compared with its != operator, so whether two equal versions
				// count as a change depends on that type.
				if (this.m_option_wasm_version != copyModel.m_option_wasm_version)
				{
					this.m_option_wasm_version = copyModel.m_option_wasm_version;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_version");
					}
				}
				if (this.m_option_wasm_splash_screen != copyModel.m_option_wasm_splash_screen)
				{
					this.m_option_wasm_splash_screen = copyModel.m_option_wasm_splash_screen;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_splash_screen");
					}
				}
				if (this.m_option_wasm_interpolate_pixels != copyModel.m_option_wasm_interpolate_pixels)
				{
					this.m_option_wasm_interpolate_pixels = copyModel.m_option_wasm_interpolate_pixels;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_interpolate_pixels");
					}
				}
				if (this.m_option_wasm_scale != copyModel.m_option_wasm_scale)
				{
					this.m_option_wasm_scale = copyModel.m_option_wasm_scale;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_scale");
					}
				}
				if (this.m_option_wasm_texture_page != copyModel.m_option_wasm_texture_page)
				{
					this.m_option_wasm_texture_page = copyModel.m_option_wasm_texture_page;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_texture_page");
					}
				}
				if (this.m_option_wasm_icon != copyModel.m_option_wasm_icon)
				{
					this.m_option_wasm_icon = copyModel.m_option_wasm_icon;
					if (_sendEvents)
					{
						this.Throw_OnChange("option_wasm_icon");
					}

				}
			}
		}
		
		/// <summary>
		/// Same field-by-field copy as Copy, but no events fire. Each differing field instead
		/// appends a ModelPropertyChange naming it to _changeList, which the caller supplies and
		/// reads afterwards. A null list throws as soon as a field differs.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
			base.OverwriteWithModel(_copyModel, _changeList);

			GMWasmOptions_Model copyModel = _copyModel as GMWasmOptions_Model;
			if (copyModel != null)
			{
				// Example: if only the icon path differs, the list gains exactly one entry, for
				// option_wasm_icon.
				if (this.m_option_wasm_game_name != copyModel.m_option_wasm_game_name)
				{
					this.m_option_wasm_game_name = copyModel.m_option_wasm_game_name;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_game_name"));
				}
				if (this.m_option_wasm_version != copyModel.m_option_wasm_version)
				{
					this.m_option_wasm_version = copyModel.m_option_wasm_version;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_version"));
				}
				if (this.m_option_wasm_splash_screen != copyModel.m_option_wasm_splash_screen)
				{
					this.m_option_wasm_splash_screen = copyModel.m_option_wasm_splash_screen;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_splash_screen"));
				}
				if (this.m_option_wasm_interpolate_pixels != copyModel.m_option_wasm_interpolate_pixels)
				{
					this.m_option_wasm_interpolate_pixels = copyModel.m_option_wasm_interpolate_pixels;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_interpolate_pixels"));
				}
				if (this.m_option_wasm_scale != copyModel.m_option_wasm_scale)
				{
					this.m_option_wasm_scale = copyModel.m_option_wasm_scale;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_scale"));
				}
				if (this.m_option_wasm_texture_page != copyModel.m_option_wasm_texture_page)
				{
					this.m_option_wasm_texture_page = copyModel.m_option_wasm_texture_page;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_texture_page"));
				}
				if (this.m_option_wasm_icon != copyModel.m_option_wasm_icon)
				{
					this.m_option_wasm_icon = copyModel.m_option_wasm_icon;
					_changeList.Add(new ModelPropertyChange(this, "option_wasm_icon"));
				}

			}
        }

        /// <summary>
        /// This model owns no sub-models of its own, so the base list is returned unchanged.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }
        #endregion

        #region Controller

        /*
         *  Controller 
         */
        protected override void CreateController()
        {
            // Called from the controller accessor when m_controller is null; the object built here
            // is what that accessor casts and returns.
            m_controller = this.CreateAccess(typeof(GMWasmOptions_Controller));
        }
        #endregion

        #region View

        /*
         *  View 
         */
        protected override void CreateView()
        {
            // Called from the view accessor on first use; the result is stored in m_view.
            m_view = this.CreateAccess(typeof(GMWasmOptions_View));
        }
        #endregion

        #region Deletion

        /*
         *  Deletion 
         */
        internal override void DeleteMVCObjectReferences()
        {
            // No wasm-specific references are held, so the delete, destroy and dispose steps all
            // defer to the base.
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

		#region Config
        internal override void PushConfig_Collections(string _configName)
        {
            // The wasm options have no collections, so config pushing and popping are left to the
            // base.
            base.PushConfig_Collections(_configName);
		}
        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

		#endregion
		#region Mutations

		/*
		 *  Mutations 
		 */
		
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }
		
        /// <summary>
        /// Adds no entries to _configDeltas, since there are no sub-models whose deltas need
        /// collecting.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<String, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }
		#endregion
		#region Fixes

		/*
		 *  Fixes 
		 */
		public override void Finalise()
        {
			// Null, empty and whitespace-only paths, such as "  ", are put back to the default
			// through the property setter. That means the write is skipped on a locked or deleted
			// model and raises a change event otherwise. The wasm defaults are set before
			// base.Finalise runs.
			if(string.IsNullOrWhiteSpace(this.option_wasm_splash_screen))
			{
				this.option_wasm_splash_screen = "${base_options_dir}\\wasm\\splash.png";
			}
			
			if(string.IsNullOrWhiteSpace(this.option_wasm_icon))
			{
				this.option_wasm_icon = "${base_options_dir}\\wasm\\icon.png";
			}

            base.Finalise();
        }

		public override void FixDeprecatedValues()
		{
		     // The existence check is awaited synchronously with wait(). Only a FileNotFound
		     // result resets the path. Any other result, including other errors, keeps the stored
		     // value.
		     if(FileSystem.FileExists(option_wasm_splash_screen).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_wasm_splash_screen = "${base_options_dir}\\wasm\\splash.png";
			}
			if(FileSystem.FileExists(option_wasm_icon).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_wasm_icon = "${base_options_dir}\\wasm\\icon.png";
			}

			// Base fixes run after the wasm image paths have been checked.
			base.FixDeprecatedValues();
		}

		#endregion
		#region Structures

		/*
		 *  Structures 
		 */
		public new GMWasmOptions_Model Clone()
        {
            // The base clone is cast back, so callers get the concrete model type.
            return (GMWasmOptions_Model)base.Clone();
        }
        #endregion
    }
    #region Controller

	/*
	 *  Controller 
	 */
    [Inspectable("GMWasmOptions", null, 396, IsLocalised = false)]
	public class GMWasmOptions_Controller : GMOptionsBase_Controller
    {
        #region Accessors
        /// <summary>
        /// The controller's model is the shared m_pObject; the cast yields null if that object is
        /// another model type.
        /// </summary>
        private GMWasmOptions_Model objectModel
        {
            get
            {
                return m_pObject as GMWasmOptions_Model;
            }
        }

        #endregion
        #region Model

        /*
         * Model
         */
        internal override Type ModelType
        {
            get
            {
                return typeof(GMWasmOptions_Model);
            }
        }

        #endregion
        #region View

        /*
         *  View 
         */
        public GMWasmOptions_View view
        {
            get
            {
                // Reached through the model's view accessor, which creates the view on first use.
                return m_pObject.view as GMWasmOptions_View;
            }
        }
        #endregion
        #region Parents

        /*
         *  Parents 
         */
        public Type parentType
        {
            get
            {
                return typeof(GMOptionsBase_Controller);
            }
        }
        /// <summary>
        /// Returns this controller typed as the base controller.
        /// </summary>
        public GMOptionsBase_Controller parent
        {
            get
            {
                return this;
            }
        }
        #endregion

        #region Properties

        /*
         *  Properties 
         */
        [Inspectable("option_wasm_game_name", "Inspector_Tooltip_option_wasm_game_name", 425, IsLocalised = false)]
		[Prefs("game.WebAssembly.General.Product Information.game_name", int.MaxValue, "Game Name", "ggs_game_name", ePrefType.text_string, new object[] { })]
		public string option_wasm_game_name
        {
            get
            {
                // Controller getters read through the model getter, so they return the value that
                // GetConfigProperty resolves.
                return objectModel.option_wasm_game_name;
            }
            set
            {
                // The controller checks the model's locked flag first; the model setter then
                // applies its own locked, deleted and equality checks.
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_game_name = value;
                }
            }
        }

		/// <summary>
		/// Shown in the inspector and as a text preference; assignment goes through the model
		/// setter like the other options.
		/// </summary>
		[Inspectable("option_wasm_version", "Inspector_Tooltip_option_wasm_version", 436, IsLocalised = false)]
		[Prefs("game.WebAssembly.General.Product Information.version", int.MaxValue, "ggs_version", "", ePrefType.text_string, new object[] { 4 })]
		public BuildVersion option_wasm_version
        {
            get
            {
                return objectModel.option_wasm_version;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_version = value;
                }
            }
        }

		/// <summary>
		/// A path-type preference; the value stored is the path string that Finalise and
		/// FixDeprecatedValues may reset.
		/// </summary>
		[Inspectable("option_wasm_splash_screen", "Inspector_Tooltip_option_wasm_splash_screen", 447, IsLocalised = false)]
		[Prefs("game.WebAssembly.Images.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.text_path, new object[] { 1920, 1080, "sce_sys\\pic1.png" })]
		public string option_wasm_splash_screen
        {
            get
            {
                return objectModel.option_wasm_splash_screen;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_splash_screen = value;
                }
            }
        }

		[Inspectable("option_wasm_interpolate_pixels", "Inspector_Tooltip_option_wasm_interpolate_pixels", 458, IsLocalised = false)]
		[Prefs("game.WebAssembly.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[] { })]
		public bool option_wasm_interpolate_pixels
        {
            get
            {
                return objectModel.option_wasm_interpolate_pixels;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_interpolate_pixels = value;
                }
            }
        }

		/// <summary>
		/// Exposed as an enum preference while the model keeps an int, so the value travels as an
		/// int between the two.
		/// </summary>
		[Inspectable("option_wasm_scale", "Inspector_Tooltip_option_wasm_scale", 469, IsLocalised = false)]
		[Prefs("game.WebAssembly.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
		public int option_wasm_scale
        {
            get
            {
                return objectModel.option_wasm_scale;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_scale = value;
                }
            }
        }

		/// <summary>
		/// Enum preference whose entries are strings; the chosen entry string is what the model
		/// stores.
		/// </summary>
		[Inspectable("option_wasm_texture_page", "Inspector_Tooltip_option_wasm_texture_page", 480, IsLocalised = false)]
		[Prefs("game.WebAssembly.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.Enum, new object[] { "wasm", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384" })]
		public string option_wasm_texture_page
        {
            get
            {
                return objectModel.option_wasm_texture_page;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_texture_page = value;
                }
            }
        }

		/// <summary>
		/// A path-type preference like the splash screen; blank or missing values are reset by the
		/// model's fix-up methods.
		/// </summary>
		[Inspectable("option_wasm_icon", "Inspector_Tooltip_option_wasm_icon", 491, IsLocalised = false)]
		[Prefs("game.WebAssembly.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.text_path, new object[] { 512, 512, "icon.png", "", false, "icon" })]
		public string option_wasm_icon
        {
            get
            {
                return objectModel.option_wasm_icon;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.option_wasm_icon = value;
                }
            }
        }
        #endregion
        #region Construction

		/*
		 *  Construction 
		 */
		public GMWasmOptions_Controller(GMWasmOptions_Model _model) : base(_model)
		{}
        #endregion
        #region Structures

        /*
         *  Structures 
         */
        public new GMWasmOptions_Controller Clone()
        {
            // The base clone is cast back to the concrete controller type.
            return (GMWasmOptions_Controller)base.Clone();
        }
        #endregion
    }
    #endregion
    #region View

	/*
	 *  View 
	 */
	public class GMWasmOptions_View : GMOptionsBase_View
    {
        #region Accessors
        /// <summary>
        /// The view reads the same shared m_pObject as the controller; the cast yields null for
        /// another model type.
        /// </summary>
        private GMWasmOptions_Model objectModel
        {
            get
            {
                return m_pObject as GMWasmOptions_Model;
            }
        }

        #endregion
        #region Model

        /*
         * Model
         */
        internal override Type ModelType
        {
            get
            {
                // Reports the model type this view serves, matching the controller's ModelType.
                return typeof(GMWasmOptions_Model);
            }
        }
        #endregion
        #region Parents

        /*
         *  Parents 
         */
        public Type parentType
        {
            get
            {
                return typeof(GMOptionsBase_View);
            }
        }
        /// <summary>
        /// Returns this view typed as the base view.
        /// </summary>
        public GMOptionsBase_View parent
        {
            get
            {
                return this;
            }
        }
        #endregion
        #region Properties

        /*
         *  Properties 
         */
        public string option_wasm_game_name
        {
            // View properties have getters only and read through the model getters; changes go
            // through the controller or the model.
            get
            {
                return objectModel.option_wasm_game_name;
            }
        }
        public BuildVersion option_wasm_version
        {
            get
            {
                return objectModel.option_wasm_version;
            }
        }
        public string option_wasm_splash_screen
        {
            get
            {
                return objectModel.option_wasm_splash_screen;
            }
        }
        public bool option_wasm_interpolate_pixels
        {
            get
            {
                return objectModel.option_wasm_interpolate_pixels;
            }
        }
        public int option_wasm_scale
        {
            get
            {
                return objectModel.option_wasm_scale;
            }
        }
        public string option_wasm_texture_page
        {
            get
            {
                return objectModel.option_wasm_texture_page;
            }
        }
        public string option_wasm_icon
        {
            get
            {
                return objectModel.option_wasm_icon;
            }
        }
        #endregion
        #region Construction

		/*
		 *  Construction 
		 */
		public GMWasmOptions_View(GMWasmOptions_Model _model) : base(_model)
		{}
        #endregion
        #region Structures

        /*
         *  Structures 
         */
        public new GMWasmOptions_View Clone()
        {
            // The base clone is cast back to the concrete view type.
            return (GMWasmOptions_View)base.Clone();
        }
		#endregion
    }
	#endregion
}
