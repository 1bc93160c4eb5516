/*
 * Holds a project model's Switch platform options as serializable properties, each backed by a
 * private field that also supplies its default. Most properties read through GetConfigProperty and
 * write through SetConfigProperty. Writes are blocked by the lock and delete flags, and each
 * accepted write is followed by a change event named after the property. Copy and
 * OverwriteWithModel take field values from another instance of this model: the first raises
 * change events and the second records them in a list the caller supplies. The controller and view
 * are built lazily on first access, and Finalise refills empty texture-page and splash-screen
 * values before the base class finishes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;
using System.Runtime.Serialization;

namespace SolbeTec.MVCFormat
{
	//********************************* Start of GMSwitchOptions_Model **********************************
	//
	// NOTES            : M in MVC
	//                    Contains:
	//                    GMSwitchOptions Model
	//                    Manages all data
	//
	//-------------------------------------------------------------------------
	//------------------------------------------------------------------------->

	[DataContract]
	public class GMSwitchOptions_Model : GMOptionsBase_Model
	{
		#region VARIABLES

		// PROPERTIES BELOW *****************************************************************************
		// Static version reference
		internal static MVCVersion LatestMVCVersion
		{
			// Parsed anew on each read; the first two constructors stamp this version into
			// m_mvcversion.
			get { return MVCVersion.Parse("1.0"); }
		}

		public GMSwitchOptions_Controller controller
		{
			get
			{
				// Lazy creation: the first read calls CreateController, which stores the result of
				// CreateAccess for GMSwitchOptions_Controller in m_controller.
				if (m_controller == null)
				{
					CreateController();
				}

				// The as cast yields null rather than throwing if m_controller holds some other
				// type.
				return m_controller as GMSwitchOptions_Controller;
			}
		}

		public GMSwitchOptions_View view
		{
			get
			{
				// Same lazy pattern as controller, with CreateView filling m_view on first read.
				if (m_view == null)
				{
					CreateView();
				}

				// Null, not an exception, if m_view is not a GMSwitchOptions_View.
				return m_view as GMSwitchOptions_View;
			}
		}

		// Parent type
		public Type parentType
		{
			// Reports the base options type, not the runtime type of this instance.
			get { return typeof(GMOptionsBase_Model); }
		}

		// Parent model
		public GMOptionsBase_Model parent { get { return this; } }

		//***********************************************************************************************

		// Base Options Path ----------------------------------------------------------------------------
		[DataMember]
		public string option_switch_project_nmeta
		{
			get { return "${options_dir}/switch/application.nmeta"; }
			set
			{
				if (!m_locked && !m_deleted)
				{
					ComparePropertyValue(value, option_switch_project_nmeta);
				}
			}
		}
		/// <summary>
		/// Copy and OverwriteWithModel compare and assign this field directly.
		/// </summary>
		string m_option_switch_project_nmeta = "${options_dir}/switch/application.nmeta";
		//-----------------------------------------------------------------------------------------------

		// Enable NEX Libraries -------------------------------------------------------------------------
		[DataMember]
		public bool option_switch_enable_nex_libraries
		{
			// GetConfigProperty receives the property name together with the backing field, and
			// its result is cast to bool.
			get { return (bool)GetConfigProperty("option_switch_enable_nex_libraries", m_option_switch_enable_nex_libraries); }
			set
			{
				// Three gates: nothing happens while the model is locked or deleted, or when
				// ComparePropertyValue(value, current value) returns true.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_enable_nex_libraries))
				{
					// SetConfigProperty receives the field by ref, so it can write the backing
					// field itself; Throw_OnChange runs only after that call returns.
					SetConfigProperty("option_switch_enable_nex_libraries", value, ref m_option_switch_enable_nex_libraries);
					Throw_OnChange("option_switch_enable_nex_libraries");
				}
			}
		}
		/// <summary>
		/// No initialiser, so this option starts as false.
		/// </summary>
		bool m_option_switch_enable_nex_libraries;
		//-----------------------------------------------------------------------------------------------

		// Enable Pixel Interpolation -------------------------------------------------------------------
		[DataMember]
		public bool option_switch_interpolate_pixels
		{
			// Same guarded read and write pattern as the previous property, keyed by
			// option_switch_interpolate_pixels.
			get { return (bool)GetConfigProperty("option_switch_interpolate_pixels", m_option_switch_interpolate_pixels); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_interpolate_pixels))
				{
					SetConfigProperty("option_switch_interpolate_pixels", value, ref m_option_switch_interpolate_pixels);
					Throw_OnChange("option_switch_interpolate_pixels");
				}
			}
		}
		/// <summary>
		/// Starts true, unlike the nex-libraries and debug-output flags.
		/// </summary>
		bool m_option_switch_interpolate_pixels = true;
		//-----------------------------------------------------------------------------------------------

		// Texture Scaling ------------------------------------------------------------------------------
		[DataMember]
		public int option_switch_scale
		{
			// The cast assumes GetConfigProperty hands back a boxed int; any other boxed type
			// makes it throw InvalidCastException.
			get { return (int)GetConfigProperty("option_switch_scale", m_option_switch_scale); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_scale))
				{
					SetConfigProperty("option_switch_scale", value, ref m_option_switch_scale);
					Throw_OnChange("option_switch_scale");
				}
			}
		}
		/// <summary>
		/// No initialiser, so the scale starts at 0.
		/// </summary>
		int m_option_switch_scale;
		//-----------------------------------------------------------------------------------------------

		// Texture Page Size ----------------------------------------------------------------------------
		[DataMember]
		public string option_switch_texture_page
		{
			get { return (string)GetConfigProperty("option_switch_texture_page", m_option_switch_texture_page); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_texture_page))
				{
					SetConfigProperty("option_switch_texture_page", value, ref m_option_switch_texture_page);
					Throw_OnChange("option_switch_texture_page");
				}
			}
		}
		/// <summary>
		/// Default page size; Finalise writes this same string back when the property is null or
		/// empty.
		/// </summary>
		string m_option_switch_texture_page = "2048x2048";

		//-----------------------------------------------------------------------------------------------

		// Check For NSP Publishing Errors -------------------------------------------------------------------
		[DataMember]
		public bool option_switch_check_nsp_publish_errors
		{
			get { return (bool)GetConfigProperty("option_switch_check_nsp_publish_errors", m_option_switch_check_nsp_publish_errors); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_check_nsp_publish_errors))
				{
					SetConfigProperty("option_switch_check_nsp_publish_errors", value, ref m_option_switch_check_nsp_publish_errors);
					Throw_OnChange("option_switch_check_nsp_publish_errors");
				}
			}
		}
		/// <summary>
		/// Starts true.
		/// </summary>
		bool m_option_switch_check_nsp_publish_errors = true;
		//-----------------------------------------------------------------------------------------------

		// Enable File Access Checking -------------------------------------------------------------------
		[DataMember]
		public bool option_switch_enable_fileaccess_checking
		{
			get { return (bool)GetConfigProperty("option_switch_enable_fileaccess_checking", m_option_switch_enable_fileaccess_checking); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_enable_fileaccess_checking))
				{
					SetConfigProperty("option_switch_enable_fileaccess_checking", value, ref m_option_switch_enable_fileaccess_checking);
					Throw_OnChange("option_switch_enable_fileaccess_checking");
				}
			}
		}
		/// <summary>
		/// Starts true.
		/// </summary>
		bool m_option_switch_enable_fileaccess_checking = true;

		//-----------------------------------------------------------------------------------------------

		// Allow Debug Output
		[DataMember]
		public bool option_switch_allow_debug_output
		{
			get { return (bool)GetConfigProperty("option_switch_allow_debug_output", m_option_switch_allow_debug_output); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_allow_debug_output))
				{
					SetConfigProperty("option_switch_allow_debug_output", value, ref m_option_switch_allow_debug_output);
					Throw_OnChange("option_switch_allow_debug_output");
				}
			}
		}
		/// <summary>
		/// No initialiser, so debug output starts disabled.
		/// </summary>
		bool m_option_switch_allow_debug_output;
		
		/// <summary>
		/// Same guarded read and write pattern as the properties above, keyed by the name
		/// option_switch_splash_screen.
		/// </summary>
		[DataMember]
		public string option_switch_splash_screen
		{
			get { return (string)GetConfigProperty("option_switch_splash_screen", m_option_switch_splash_screen); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_splash_screen))
				{
					SetConfigProperty("option_switch_splash_screen", value, ref m_option_switch_splash_screen);
					Throw_OnChange("option_switch_splash_screen");
				}
			}
		}
		/// <summary>
		/// A backslash-separated path under ${base_options_dir}; Finalise restores this exact value
		/// when the property is null or blank.
		/// </summary>
		string m_option_switch_splash_screen = "${base_options_dir}\\switch\\splash.png";

		/// <summary>
		/// The flag is stored separately from the splash path, so a path can be kept while the flag
		/// is false.
		/// </summary>
		[DataMember]
		public bool option_switch_use_splash
		{
			get { return (bool)GetConfigProperty("option_switch_use_splash", m_option_switch_use_splash); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_switch_use_splash))
				{
					SetConfigProperty("option_switch_use_splash", value, ref m_option_switch_use_splash);
					Throw_OnChange("option_switch_use_splash");
				}
			}
		}
		/// <summary>
		/// No initialiser, so the splash flag starts false.
		/// </summary>
		bool m_option_switch_use_splash;
		// **********************************************************************************************
		#endregion // VARIABLES

		#region MEMBER_FUNCTIONS

		//----------------------------------- Constructors -------------------------------------------
		public GMSwitchOptions_Model()
		{
			// This constructor sets the model name and version itself, with no id or ModelManager
			// passed to a base constructor.
			m_modelName = "GMSwitchOptions";
			m_mvcversion = LatestMVCVersion;

		}

		/// <summary>
		/// The id and ModelManager go to the base constructor; the model name and current version
		/// are then set here.
		/// </summary>
		public GMSwitchOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			{ m_modelName = "GMSwitchOptions"; m_mvcversion = LatestMVCVersion; }
		}

		/// <summary>
		/// The base constructor receives _cloneModel, and only m_modelName is set in this body.
		/// </summary>
		public GMSwitchOptions_Model(Guid _id, ModelManager _pModelManager, GMSwitchOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			{ m_modelName = "GMSwitchOptions"; }
			

		}

		//--------------------------------------------------------------------------------------------

		// Copy all submodels
		// Copy and throw owm events if specified
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base copy runs first, so inherited state is copied before any Switch option.
			base.Copy(_copyModel, _sendEvents);
			var _castModel = _copyModel as GMSwitchOptions_Model;
			// For a source of any other type, or a null one, as returns null and only the base
			// copy takes effect.
			if (_castModel != null)
			{
				// Fields are assigned directly, bypassing the setters, so the lock and delete
				// checks and SetConfigProperty are skipped; string fields compare by value.
				// Example: this scale 0 and source scale 2 gives m_option_switch_scale = 2, plus
				// one option_switch_scale event only when _sendEvents is true.
				if (m_option_switch_project_nmeta != _castModel.m_option_switch_project_nmeta)
				{
					m_option_switch_project_nmeta = _castModel.m_option_switch_project_nmeta;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_project_nmeta"); }
				}

				if (m_option_switch_enable_nex_libraries != _castModel.m_option_switch_enable_nex_libraries)
				{
					m_option_switch_enable_nex_libraries = _castModel.m_option_switch_enable_nex_libraries;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_enable_nex_libraries"); }
				}

				if (m_option_switch_interpolate_pixels != _castModel.m_option_switch_interpolate_pixels)
				{
					m_option_switch_interpolate_pixels = _castModel.m_option_switch_interpolate_pixels;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_interpolate_pixels"); }
				}

				if (m_option_switch_scale != _castModel.m_option_switch_scale)
				{
					m_option_switch_scale = _castModel.m_option_switch_scale;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_scale"); }
				}

				if (m_option_switch_texture_page != _castModel.m_option_switch_texture_page)
				{
					m_option_switch_texture_page = _castModel.m_option_switch_texture_page;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_texture_page"); }
				}

				if (m_option_switch_check_nsp_publish_errors != _castModel.m_option_switch_check_nsp_publish_errors)
				{
					m_option_switch_check_nsp_publish_errors = _castModel.m_option_switch_check_nsp_publish_errors;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_check_nsp_publish_errors"); }
				}

				if (m_option_switch_enable_fileaccess_checking != _castModel.m_option_switch_enable_fileaccess_checking)
				{
					m_option_switch_enable_fileaccess_checking = _castModel.m_option_switch_enable_fileaccess_checking;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_enable_fileaccess_checking"); }
				}

				if (m_option_switch_allow_debug_output != _castModel.m_option_switch_allow_debug_output)
				{
					m_option_switch_allow_debug_output = _castModel.m_option_switch_allow_debug_output;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_allow_debug_output"); }
				}
				
				if (m_option_switch_splash_screen != _castModel.m_option_switch_splash_screen)
				{
					m_option_switch_splash_screen = _castModel.m_option_switch_splash_screen;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_splash_screen"); }
				}
				
				if (m_option_switch_use_splash != _castModel.m_option_switch_use_splash)
				{
					m_option_switch_use_splash = _castModel.m_option_switch_use_splash;
					// Throw Events
					if (_sendEvents)
					{ Throw_OnChange("option_switch_use_splash"); }
				}
			}

		}

		/// <summary>
		/// Moves values the same way as Copy, but records each change in _changeList instead of
		/// raising an event, so the caller decides when to announce the changes.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			var _castModel = _copyModel as GMSwitchOptions_Model;
			if (_castModel != null)
			{
				// Each differing field appends one ModelPropertyChange, in field order; equal
				// fields add nothing. A null list fails with NullReferenceException at the first
				// Add reached.
				if (m_option_switch_project_nmeta != _castModel.m_option_switch_project_nmeta)
				{
					m_option_switch_project_nmeta = _castModel.m_option_switch_project_nmeta;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_project_nmeta"));
				}

				if (m_option_switch_enable_nex_libraries != _castModel.m_option_switch_enable_nex_libraries)
				{
					m_option_switch_enable_nex_libraries = _castModel.m_option_switch_enable_nex_libraries;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_enable_nex_libraries"));
				}

				if (m_option_switch_interpolate_pixels != _castModel.m_option_switch_interpolate_pixels)
				{
					m_option_switch_interpolate_pixels = _castModel.m_option_switch_interpolate_pixels;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_interpolate_pixels"));
				}

				if (m_option_switch_scale != _castModel.m_option_switch_scale)
				{
					m_option_switch_scale = _castModel.m_option_switch_scale;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_scale"));
				}

				if (m_option_switch_texture_page != _castModel.m_option_switch_texture_page)
				{
					m_option_switch_texture_page = _castModel.m_option_switch_texture_page;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_texture_page"));
				}

				if (m_option_switch_check_nsp_publish_errors != _castModel.m_option_switch_check_nsp_publish_errors)
				{
					m_option_switch_check_nsp_publish_errors = _castModel.m_option_switch_check_nsp_publish_errors;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_check_nsp_publish_errors"));
				}

				if (m_option_switch_enable_fileaccess_checking != _castModel.m_option_switch_enable_fileaccess_checking)
				{
					m_option_switch_enable_fileaccess_checking = _castModel.m_option_switch_enable_fileaccess_checking;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_enable_fileaccess_checking"));
				}

				if (m_option_switch_allow_debug_output != _castModel.m_option_switch_allow_debug_output)
				{
					m_option_switch_allow_debug_output = _castModel.m_option_switch_allow_debug_output;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_allow_debug_output"));
				}
				
				if (m_option_switch_splash_screen != _castModel.m_option_switch_splash_screen)
				{
					m_option_switch_splash_screen = _castModel.m_option_switch_splash_screen;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_splash_screen"));
				}
				
				if (m_option_switch_use_splash != _castModel.m_option_switch_use_splash)
				{
					m_option_switch_use_splash = _castModel.m_option_switch_use_splash;
					// Add Property change
					_changeList.Add(new ModelPropertyChange(this, "option_switch_use_splash"));
				}
			}
		}

		/// <summary>
		/// Adds no sub-models of its own; the list is whatever the base returns.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}

		//---------------------------- Internal Virtual Functions ------------------------------------
		// Create the Controller for this Model
		protected override void CreateController()
		{
			// Stored untyped in m_controller; the controller property casts it back.
			m_controller = CreateAccess(typeof(GMSwitchOptions_Controller));
		}

		// Create the View for this Model
		protected override void CreateView()
		{
			// Stored untyped in m_view; the view property casts it back.
			m_view = CreateAccess(typeof(GMSwitchOptions_View));
		}

		// MVC Contructs
		internal override void DeleteMVCObjectReferences()
		{
			// This and the following reference and config-collection overrides only forward to the
			// base class, as this model declares no sub-models or collections.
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
		//-------------------------------------------------------------------------------------------

		//----------------------------- Protected Virtual Functions ---------------------------------
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{

		}

		/// <summary>
		/// Left empty, so nothing is added to _configDeltas for this model.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}
		//-------------------------------------------------------------------------------------------

		public override void Finalise()
		{
			
			// The reset goes through the setter, so it is skipped while the model is locked or
			// deleted. IsNullOrEmpty lets a page of a single space through unchanged.
			if(string.IsNullOrEmpty(option_switch_texture_page))
				 option_switch_texture_page = "2048x2048";

			bool _ = option_switch_check_nsp_publish_errors; 
			_ = option_switch_enable_fileaccess_checking; 
			_ = option_switch_enable_nex_libraries;

			// IsNullOrWhiteSpace is stricter: a splash path of a single space is replaced by the
			// default, and this write is also gated by the setter's lock and delete checks.
			if (string.IsNullOrWhiteSpace(option_switch_splash_screen))
				option_switch_splash_screen = "${base_options_dir}\\switch\\splash.png";

			// The base Finalise runs last, after these defaults are in place.
			base.Finalise();
		}

		// Helpers
		public new GMSwitchOptions_Model Clone()
		{
			// Hides the base Clone to give a typed result; the cast throws InvalidCastException if
			// base.Clone returns any other type.
			return (GMSwitchOptions_Model)base.Clone();
		}

		#endregion //FUNCTIONS

	} // class GMSwitchOptions_Model
	  //********************************** End of GMSwitchOptions_Model ***********************************
}
