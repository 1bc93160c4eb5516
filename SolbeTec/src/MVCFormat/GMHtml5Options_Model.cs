/*
 * Keeps a set of HTML5 options as one MVC model. Private fields carry the defaults, and each
 * public property reads through GetConfigProperty and writes through SetConfigProperty, then
 * raises a change event under the property's own name. Copy and OverwriteWithModel move every
 * setting, field by field, from another model of the same type: the first can raise change events,
 * and the second records ModelPropertyChange entries in a list supplied by the caller. The
 * controller and view objects are created the first time they are read. After loading, Finalise
 * replaces null or blank values, and FixDeprecatedValues resets the icon and splash paths when a
 * file check yields -1.
 */
namespace SolbeTec.MVCFormat
{
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Runtime.Serialization;
    using Core.Utils;

    using SolbeTec.MVC;
    using MVCVersion   = MVC.MVCVersion;
	using System;
	#region View/Controller include declarations
	using SolbeTec;
	using SolbeTec.MVCFormat;
	#endregion

    /// <summary>
    /// The DataContract attribute means only the members marked DataMember take part in
    /// serialization. For this class those are the public option_html5_* properties, not the
    /// private m_ fields behind them. Renaming a property therefore changes its serialized key. It
    /// also breaks the string names used for change events, config lookups and ModelPropertyChange
    /// entries, which repeat the property name by hand in four places each.
    /// </summary>
    [DataContract]
    public class GMHtml5Options_Model : GMOptionsBase_Model
    {
		/// <summary>
		/// These backing fields hold the values a new model starts with. Each is read and written
		/// by the property of the same name without the m_ prefix. Copy and OverwriteWithModel also
		/// assign them directly, which skips the lock, deleted and config checks that the setters
		/// perform. A new field needs matching code in all three places.
		/// </summary>
		private string m_option_html5_browser_title = "Created with GameMaker Studio 2";
		/// <summary>
		/// Each model gets its own BuildVersion instance as its default. Finalise creates another
		/// one if a loaded model ends up with null here.
		/// </summary>
		private BuildVersion m_option_html5_version = new BuildVersion();
		private string m_option_html5_foldername = "html5game";
		private string m_option_html5_outputname = "index.html";
		/// <summary>
		/// The ${base_options_dir} token and the backslash separators are kept in the string
		/// exactly as written. Finalise and FixDeprecatedValues both restore this same literal, so
		/// a change to the default must be made in all three places.
		/// </summary>
		private string m_option_html5_splash_png = "${base_options_dir}\\html5\\splash.png";
		private bool m_option_html5_usesplash;
		private bool m_option_html5_outputdebugtoconsole;
		private bool m_option_html5_display_cursor = true;
		private bool m_option_html5_localrunalert = true;
		/// <summary>
		/// The index, loading-bar and JavaScript-prepend settings start as empty strings. Finalise
		/// does not repair them, so a loaded null value stays null.
		/// </summary>
		private string m_option_html5_index = "";
		private string m_option_html5_loadingbar = "";
		private string m_option_html5_jsprepend = "";
		/// <summary>
		/// Like the splash path, this default is written out again in Finalise and
		/// FixDeprecatedValues, and those copies must stay identical to this one.
		/// </summary>
		private string m_option_html5_icon = "${base_options_dir}\\html5\\fav.ico";
		private bool m_option_html5_allow_fullscreen = true;
		private bool m_option_html5_interpolate_pixels = true;
		private bool m_option_html5_centregame;
		private bool m_option_html5_usebuiltinparticles = true;
		private bool m_option_html5_usebuiltinfont = true;
		/// <summary>
		/// The two int options are not checked by Finalise, so any loaded value, including 0, is
		/// kept as it is.
		/// </summary>
		private int m_option_html5_webgl = 2;
		private int m_option_html5_scale;
		/// <summary>
		/// The texture page size is kept as free text rather than as numbers. Nothing in this class
		/// parses it or checks its format.
		/// </summary>
		private string m_option_html5_texture_page = "2048x2048";
		private bool m_option_html5_use_facebook;
		private string m_option_html5_facebook_id = "";
		private string m_option_html5_facebook_app_display_name = "";
		private bool m_option_html5_flurry_enable;
		private string m_option_html5_flurry_id = "";
		private bool m_option_html5_google_analytics_enable;
		private string m_option_html5_google_tracking_id = "";
		
		/// <summary>
		/// This nested contract lists keys that a stored document may contain but that the outer
		/// model has no fields for. Its members are internal, so they can be serialized only
		/// because DataMember marks them. Nothing in this class reads them or copies them into the
		/// model.
		/// </summary>
		[DataContract]
		internal class OriginalFormat
		{
			/// <summary>
			/// This is the only member of the nested class without an existing unused or deprecated
			/// note. Still, nothing in this class refers to it.
			/// </summary>
			[DataMember]
			internal bool option_html5_generate_spotify_app { get; set; } 


			[DataMember]
			internal string option_html5_browser_path { get; set; } //unused

			[DataMember]
			internal int option_html5_webserver_port { get; set; } //unused

			[DataMember]
			internal string option_html5_webserver_ips { get; set; } //unused

			#region deprecated properties 

			[DataMember]
			internal bool option_html5_advertising_enable { get; set; } //deprecated
			[DataMember]
			internal bool option_html5_use_test_ads { get; set; } //deprecated
			[DataMember]
			internal string option_html5_advertising_type { get; set; } //deprecated
			[DataMember]
			internal string option_html5_advertising_key { get; set; } //deprecated
			#endregion
		}



		/// <summary>
		/// The version is parsed from the literal on every access rather than stored. Two of the
		/// three constructors assign it to m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// The controller is created on first read. The getter then uses an as-cast, so it returns
		/// null instead of throwing if m_controller holds some other type.
		/// </summary>
		public GMHtml5Options_Controller controller
		{
			get
			{
				// This check makes creation happen at most once while m_controller stays set.
				// CreateController below fills the field through CreateAccess.
				if (m_controller == null)
				{
					CreateController();
				}
				return m_controller as GMHtml5Options_Controller;
			}
		}

		/// <summary>
		/// This works the same way as controller: CreateView runs only while m_view is null, and
		/// the result is returned with an as-cast.
		/// </summary>
		public GMHtml5Options_View view
		{
			get
			{
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as GMHtml5Options_View;
			}
		}

		/// <summary>
		/// This always reports the base options model type rather than this class.
		/// </summary>
		public System.Type parentType
		{
			get { return typeof(GMOptionsBase_Model); }
		}

		/// <summary>
		/// This returns the model itself, typed as its base class, so callers that expect a parent
		/// object get this instance.
		/// </summary>
		public GMOptionsBase_Model parent
		{
			get { return this; }
		}

        /// <summary>
        /// The parameterless constructor sets the model name and the current MVC version after the
        /// base constructor has run.
        /// </summary>
        public GMHtml5Options_Model() : base()
        {
            m_modelName = "GMHtml5Options";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// This constructor passes the id and the model manager to the base, then sets the same
        /// name and version as the parameterless one.
        /// </summary>
        public GMHtml5Options_Model( System.Guid _id, ModelManager _pModelManager ) : base( _id, _pModelManager )
        {
            m_modelName = "GMHtml5Options";
            m_mvcversion = LatestMVCVersion;
        }
        
        /// <summary>
        /// This constructor passes _cloneModel through to the base constructor and then sets the
        /// model name. Unlike the other two, it does not assign m_mvcversion itself.
        /// </summary>
        public GMHtml5Options_Model(System.Guid _id, ModelManager _pModelManager, GMHtml5Options_Model _cloneModel) : base( _id, _pModelManager, _cloneModel )
        {
            m_modelName = "GMHtml5Options";
        }

        /// <summary>
        /// Copies each setting from _copyModel into this model. A field is written only when it
        /// differs, and one change event is raised per changed field when _sendEvents is true. With
        /// _sendEvents false the fields still change, but silently. The direct field writes mean a
        /// locked or deleted model is overwritten too.
        /// </summary>
        override public void Copy( ModelBase _copyModel, bool _sendEvents = true )
        {
			// The base copy runs first, so events for base-class state come before the ones raised
			// here.
			base.Copy( _copyModel, _sendEvents );

			// If _copyModel is not this type, the as-cast gives null and only the base part is
			// copied; no HTML5 setting changes.
			GMHtml5Options_Model _castModel = _copyModel as GMHtml5Options_Model;
            if( _castModel != null )
            {
				// The same compare, assign and notify pattern repeats for each field below. The
				// string passed to Throw_OnChange must equal the public property name. For
				// example, if the browser title goes from the default to "My Game", the field is
				// assigned and one event named option_html5_browser_title is raised; an identical
				// title raises nothing.
				if (this.m_option_html5_browser_title != _castModel.m_option_html5_browser_title)
				{
					this.m_option_html5_browser_title = _castModel.m_option_html5_browser_title;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_browser_title" );
					}
				}
				// BuildVersion is compared with the != operator here, unlike the setter, which
				// uses ComparePropertyValue. The two paths can therefore disagree on what counts
				// as a change.
				if (this.m_option_html5_version != _castModel.m_option_html5_version)
				{
					this.m_option_html5_version = _castModel.m_option_html5_version;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_version" );
					}
				}
				if (this.m_option_html5_foldername != _castModel.m_option_html5_foldername)
				{
					this.m_option_html5_foldername = _castModel.m_option_html5_foldername;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_foldername" );
					}
				}
				if (this.m_option_html5_outputname != _castModel.m_option_html5_outputname)
				{
					this.m_option_html5_outputname = _castModel.m_option_html5_outputname;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_outputname" );
					}
				}
				if (this.m_option_html5_splash_png != _castModel.m_option_html5_splash_png)
				{
					this.m_option_html5_splash_png = _castModel.m_option_html5_splash_png;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_splash_png" );
					}
				}
				if (this.m_option_html5_usesplash != _castModel.m_option_html5_usesplash)
				{
					this.m_option_html5_usesplash = _castModel.m_option_html5_usesplash;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_usesplash" );
					}
				}
				if (this.m_option_html5_outputdebugtoconsole != _castModel.m_option_html5_outputdebugtoconsole)
				{
					this.m_option_html5_outputdebugtoconsole = _castModel.m_option_html5_outputdebugtoconsole;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_outputdebugtoconsole" );
					}
				}
				if (this.m_option_html5_display_cursor != _castModel.m_option_html5_display_cursor)
				{
					this.m_option_html5_display_cursor = _castModel.m_option_html5_display_cursor;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_display_cursor" );
					}
				}
				if (this.m_option_html5_localrunalert != _castModel.m_option_html5_localrunalert)
				{
					this.m_option_html5_localrunalert = _castModel.m_option_html5_localrunalert;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_localrunalert" );
					}
				}
				if (this.m_option_html5_index != _castModel.m_option_html5_index)
				{
					this.m_option_html5_index = _castModel.m_option_html5_index;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_index" );
					}
				}
				if (this.m_option_html5_loadingbar != _castModel.m_option_html5_loadingbar)
				{
					this.m_option_html5_loadingbar = _castModel.m_option_html5_loadingbar;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_loadingbar" );
					}
				}
				if (this.m_option_html5_jsprepend != _castModel.m_option_html5_jsprepend)
				{
					this.m_option_html5_jsprepend = _castModel.m_option_html5_jsprepend;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_jsprepend" );
					}
				}
				if (this.m_option_html5_icon != _castModel.m_option_html5_icon)
				{
					this.m_option_html5_icon = _castModel.m_option_html5_icon;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_icon" );
					}
				}
				if (this.m_option_html5_allow_fullscreen != _castModel.m_option_html5_allow_fullscreen)
				{
					this.m_option_html5_allow_fullscreen = _castModel.m_option_html5_allow_fullscreen;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_allow_fullscreen" );
					}
				}
				if (this.m_option_html5_interpolate_pixels != _castModel.m_option_html5_interpolate_pixels)
				{
					this.m_option_html5_interpolate_pixels = _castModel.m_option_html5_interpolate_pixels;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_interpolate_pixels" );
					}
				}
				if (this.m_option_html5_centregame != _castModel.m_option_html5_centregame)
				{
					this.m_option_html5_centregame = _castModel.m_option_html5_centregame;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_centregame" );
					}
				}
				if (this.m_option_html5_usebuiltinparticles != _castModel.m_option_html5_usebuiltinparticles)
				{
					this.m_option_html5_usebuiltinparticles = _castModel.m_option_html5_usebuiltinparticles;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_usebuiltinparticles" );
					}
				}
				if (this.m_option_html5_usebuiltinfont != _castModel.m_option_html5_usebuiltinfont)
				{
					this.m_option_html5_usebuiltinfont = _castModel.m_option_html5_usebuiltinfont;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_usebuiltinfont" );
					}
				}
				// The int and bool fields compare by value, so copying the same number or flag
				// again raises no event.
				if (this.m_option_html5_webgl != _castModel.m_option_html5_webgl)
				{
					this.m_option_html5_webgl = _castModel.m_option_html5_webgl;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_webgl" );
					}
				}
				if (this.m_option_html5_scale != _castModel.m_option_html5_scale)
				{
					this.m_option_html5_scale = _castModel.m_option_html5_scale;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_scale" );
					}
				}
				if (this.m_option_html5_texture_page != _castModel.m_option_html5_texture_page)
				{
					this.m_option_html5_texture_page = _castModel.m_option_html5_texture_page;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_texture_page" );
					}
				}
				if (this.m_option_html5_use_facebook != _castModel.m_option_html5_use_facebook)
				{
					this.m_option_html5_use_facebook = _castModel.m_option_html5_use_facebook;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_use_facebook" );
					}
				}
				if (this.m_option_html5_facebook_id != _castModel.m_option_html5_facebook_id)
				{
					this.m_option_html5_facebook_id = _castModel.m_option_html5_facebook_id;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_facebook_id" );
					}
				}
				if (this.m_option_html5_facebook_app_display_name != _castModel.m_option_html5_facebook_app_display_name)
				{
					this.m_option_html5_facebook_app_display_name = _castModel.m_option_html5_facebook_app_display_name;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_facebook_app_display_name" );
					}
				}
				if (this.m_option_html5_flurry_enable != _castModel.m_option_html5_flurry_enable)
				{
					this.m_option_html5_flurry_enable = _castModel.m_option_html5_flurry_enable;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_flurry_enable" );
					}
				}
				if (this.m_option_html5_flurry_id != _castModel.m_option_html5_flurry_id)
				{
					this.m_option_html5_flurry_id = _castModel.m_option_html5_flurry_id;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_flurry_id" );
					}
				}
				if (this.m_option_html5_google_analytics_enable != _castModel.m_option_html5_google_analytics_enable)
				{
					this.m_option_html5_google_analytics_enable = _castModel.m_option_html5_google_analytics_enable;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_google_analytics_enable" );
					}
				}
				if (this.m_option_html5_google_tracking_id != _castModel.m_option_html5_google_tracking_id)
				{
					this.m_option_html5_google_tracking_id = _castModel.m_option_html5_google_tracking_id;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_html5_google_tracking_id" );
					}
				}
            }
        }

		/// <summary>
		/// This does the same field-by-field transfer as Copy, but it records a ModelPropertyChange
		/// for each field that differs instead of raising an event. _changeList must be non-null
		/// whenever at least one field differs, otherwise Add throws NullReferenceException.
		/// Entries are appended in field order after whatever the base call added.
		/// </summary>
		internal override void OverwriteWithModel( ModelBase _copyModel, List<ModelPropertyChange> _changeList )
		{
			// The base call adds its own changes to the same list before this class adds any.
			base.OverwriteWithModel(_copyModel, _changeList);
			var _castModel = _copyModel as GMHtml5Options_Model;
			// If _copyModel is a different model type, nothing is added to the list here.
			if (_castModel != null)
			{
				if (m_option_html5_browser_title != _castModel.m_option_html5_browser_title)
				{
					m_option_html5_browser_title = _castModel.m_option_html5_browser_title;
					// Each entry pairs this model with the property name. Those names must match
					// the ones used in Copy and in the property setters.
					_changeList.Add(new ModelPropertyChange(this, "option_html5_browser_title" ));
				}
				if (m_option_html5_version != _castModel.m_option_html5_version)
				{
					m_option_html5_version = _castModel.m_option_html5_version;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_version" ));
				}
				if (m_option_html5_foldername != _castModel.m_option_html5_foldername)
				{
					m_option_html5_foldername = _castModel.m_option_html5_foldername;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_foldername" ));
				}
				if (m_option_html5_outputname != _castModel.m_option_html5_outputname)
				{
					m_option_html5_outputname = _castModel.m_option_html5_outputname;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_outputname" ));
				}
				if (m_option_html5_splash_png != _castModel.m_option_html5_splash_png)
				{
					m_option_html5_splash_png = _castModel.m_option_html5_splash_png;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_splash_png" ));
				}
				if (m_option_html5_usesplash != _castModel.m_option_html5_usesplash)
				{
					m_option_html5_usesplash = _castModel.m_option_html5_usesplash;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_usesplash" ));
				}
				if (m_option_html5_outputdebugtoconsole != _castModel.m_option_html5_outputdebugtoconsole)
				{
					m_option_html5_outputdebugtoconsole = _castModel.m_option_html5_outputdebugtoconsole;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_outputdebugtoconsole" ));
				}
				if (m_option_html5_display_cursor != _castModel.m_option_html5_display_cursor)
				{
					m_option_html5_display_cursor = _castModel.m_option_html5_display_cursor;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_display_cursor" ));
				}
				if (m_option_html5_localrunalert != _castModel.m_option_html5_localrunalert)
				{
					m_option_html5_localrunalert = _castModel.m_option_html5_localrunalert;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_localrunalert" ));
				}
				if (m_option_html5_index != _castModel.m_option_html5_index)
				{
					m_option_html5_index = _castModel.m_option_html5_index;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_index" ));
				}
				if (m_option_html5_loadingbar != _castModel.m_option_html5_loadingbar)
				{
					m_option_html5_loadingbar = _castModel.m_option_html5_loadingbar;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_loadingbar" ));
				}
				if (m_option_html5_jsprepend != _castModel.m_option_html5_jsprepend)
				{
					m_option_html5_jsprepend = _castModel.m_option_html5_jsprepend;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_jsprepend" ));
				}
				if (m_option_html5_icon != _castModel.m_option_html5_icon)
				{
					m_option_html5_icon = _castModel.m_option_html5_icon;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_icon" ));
				}
				if (m_option_html5_allow_fullscreen != _castModel.m_option_html5_allow_fullscreen)
				{
					m_option_html5_allow_fullscreen = _castModel.m_option_html5_allow_fullscreen;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_allow_fullscreen" ));
				}
				if (m_option_html5_interpolate_pixels != _castModel.m_option_html5_interpolate_pixels)
				{
					m_option_html5_interpolate_pixels = _castModel.m_option_html5_interpolate_pixels;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_interpolate_pixels" ));
				}
				if (m_option_html5_centregame != _castModel.m_option_html5_centregame)
				{
					m_option_html5_centregame = _castModel.m_option_html5_centregame;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_centregame" ));
				}
				if (m_option_html5_usebuiltinparticles != _castModel.m_option_html5_usebuiltinparticles)
				{
					m_option_html5_usebuiltinparticles = _castModel.m_option_html5_usebuiltinparticles;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_usebuiltinparticles" ));
				}
				if (m_option_html5_usebuiltinfont != _castModel.m_option_html5_usebuiltinfont)
				{
					m_option_html5_usebuiltinfont = _castModel.m_option_html5_usebuiltinfont;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_usebuiltinfont" ));
				}
				if (m_option_html5_webgl != _castModel.m_option_html5_webgl)
				{
					m_option_html5_webgl = _castModel.m_option_html5_webgl;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_webgl" ));
				}
				if (m_option_html5_scale != _castModel.m_option_html5_scale)
				{
					m_option_html5_scale = _castModel.m_option_html5_scale;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_scale" ));
				}
				if (m_option_html5_texture_page != _castModel.m_option_html5_texture_page)
				{
					m_option_html5_texture_page = _castModel.m_option_html5_texture_page;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_texture_page" ));
				}
				if (m_option_html5_use_facebook != _castModel.m_option_html5_use_facebook)
				{
					m_option_html5_use_facebook = _castModel.m_option_html5_use_facebook;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_use_facebook" ));
				}
				if (m_option_html5_facebook_id != _castModel.m_option_html5_facebook_id)
				{
					m_option_html5_facebook_id = _castModel.m_option_html5_facebook_id;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_facebook_id" ));
				}
				if (m_option_html5_facebook_app_display_name != _castModel.m_option_html5_facebook_app_display_name)
				{
					m_option_html5_facebook_app_display_name = _castModel.m_option_html5_facebook_app_display_name;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_facebook_app_display_name" ));
				}
				if (m_option_html5_flurry_enable != _castModel.m_option_html5_flurry_enable)
				{
					m_option_html5_flurry_enable = _castModel.m_option_html5_flurry_enable;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_flurry_enable" ));
				}
				if (m_option_html5_flurry_id != _castModel.m_option_html5_flurry_id)
				{
					m_option_html5_flurry_id = _castModel.m_option_html5_flurry_id;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_flurry_id" ));
				}
				if (m_option_html5_google_analytics_enable != _castModel.m_option_html5_google_analytics_enable)
				{
					m_option_html5_google_analytics_enable = _castModel.m_option_html5_google_analytics_enable;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_google_analytics_enable" ));
				}
				if (m_option_html5_google_tracking_id != _castModel.m_option_html5_google_tracking_id)
				{
					m_option_html5_google_tracking_id = _castModel.m_option_html5_google_tracking_id;
					_changeList.Add(new ModelPropertyChange(this, "option_html5_google_tracking_id" ));
				}
			}
		}

		/// <summary>
		/// Every property below follows the same pattern. The getter returns what GetConfigProperty
		/// yields for the property name and the backing field, cast to the field's type. The setter
		/// does nothing when the model is locked or deleted, or when ComparePropertyValue says the
		/// new value equals the current one. Otherwise it stores the value through
		/// SetConfigProperty by reference to the field and raises one change event.
		/// </summary>
		[DataMember]
		public string option_html5_browser_title
		{
			// The cast is a direct cast, so a value of another type coming back from
			// GetConfigProperty would throw InvalidCastException rather than fall back to the
			// field.
			get { return (string)GetConfigProperty("option_html5_browser_title", this.m_option_html5_browser_title); }
			// The comparison reads the current value through the getter, not the raw field, so an
			// equal value as seen through the config lookup raises no event. For example, setting
			// the same title twice raises one event only.
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_browser_title) == false ) { SetConfigProperty<string>("option_html5_browser_title", value, ref this.m_option_html5_browser_title); Throw_OnChange( "option_html5_browser_title" ); } }
		}

		/// <summary>
		/// The BuildVersion property is set to a new instance by Finalise whenever it reads as
		/// null.
		/// </summary>
		[DataMember]
		public BuildVersion option_html5_version
		{
			// Here the cast to BuildVersion is a reference cast, so a null result passes through.
			// That null is the case Finalise checks for.
			get { return (BuildVersion)GetConfigProperty("option_html5_version", this.m_option_html5_version); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_version) == false ) { SetConfigProperty<BuildVersion>("option_html5_version", value, ref this.m_option_html5_version); Throw_OnChange( "option_html5_version" ); } }
		}

		[DataMember]
		public string option_html5_foldername
		{
			get { return (string)GetConfigProperty("option_html5_foldername", this.m_option_html5_foldername); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_foldername) == false ) { SetConfigProperty<string>("option_html5_foldername", value, ref this.m_option_html5_foldername); Throw_OnChange( "option_html5_foldername" ); } }
		}

		[DataMember]
		public string option_html5_outputname
		{
			get { return (string)GetConfigProperty("option_html5_outputname", this.m_option_html5_outputname); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_outputname) == false ) { SetConfigProperty<string>("option_html5_outputname", value, ref this.m_option_html5_outputname); Throw_OnChange( "option_html5_outputname" ); } }
		}

		[DataMember]
		public string option_html5_splash_png
		{
			get { return (string)GetConfigProperty("option_html5_splash_png", this.m_option_html5_splash_png); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_splash_png) == false ) { SetConfigProperty<string>("option_html5_splash_png", value, ref this.m_option_html5_splash_png); Throw_OnChange( "option_html5_splash_png" ); } }
		}

		[DataMember]
		public bool option_html5_usesplash
		{
			get { return (bool)GetConfigProperty("option_html5_usesplash", this.m_option_html5_usesplash); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_usesplash) == false ) { SetConfigProperty<bool>("option_html5_usesplash", value, ref this.m_option_html5_usesplash); Throw_OnChange( "option_html5_usesplash" ); } }
		}

		[DataMember]
		public bool option_html5_outputdebugtoconsole
		{
			get { return (bool)GetConfigProperty("option_html5_outputdebugtoconsole", this.m_option_html5_outputdebugtoconsole); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_outputdebugtoconsole) == false ) { SetConfigProperty<bool>("option_html5_outputdebugtoconsole", value, ref this.m_option_html5_outputdebugtoconsole); Throw_OnChange( "option_html5_outputdebugtoconsole" ); } }
		}

		[DataMember]
		public bool option_html5_display_cursor
		{
			get { return (bool)GetConfigProperty("option_html5_display_cursor", this.m_option_html5_display_cursor); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_display_cursor) == false ) { SetConfigProperty<bool>("option_html5_display_cursor", value, ref this.m_option_html5_display_cursor); Throw_OnChange( "option_html5_display_cursor" ); } }
		}

		[DataMember]
		public bool option_html5_localrunalert
		{
			get { return (bool)GetConfigProperty("option_html5_localrunalert", this.m_option_html5_localrunalert); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_localrunalert) == false ) { SetConfigProperty<bool>("option_html5_localrunalert", value, ref this.m_option_html5_localrunalert); Throw_OnChange( "option_html5_localrunalert" ); } }
		}

		[DataMember]
		public string option_html5_index
		{
			get { return (string)GetConfigProperty("option_html5_index", this.m_option_html5_index); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_index) == false ) { SetConfigProperty<string>("option_html5_index", value, ref this.m_option_html5_index); Throw_OnChange( "option_html5_index" ); } }
		}

		[DataMember]
		public string option_html5_loadingbar
		{
			get { return (string)GetConfigProperty("option_html5_loadingbar", this.m_option_html5_loadingbar); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_loadingbar) == false ) { SetConfigProperty<string>("option_html5_loadingbar", value, ref this.m_option_html5_loadingbar); Throw_OnChange( "option_html5_loadingbar" ); } }
		}

		[DataMember]
		public string option_html5_jsprepend
		{
			get { return (string)GetConfigProperty("option_html5_jsprepend", this.m_option_html5_jsprepend); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_jsprepend) == false ) { SetConfigProperty<string>("option_html5_jsprepend", value, ref this.m_option_html5_jsprepend); Throw_OnChange( "option_html5_jsprepend" ); } }
		}

		[DataMember]
		public string option_html5_icon
		{
			get { return (string)GetConfigProperty("option_html5_icon", this.m_option_html5_icon); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_icon) == false ) { SetConfigProperty<string>("option_html5_icon", value, ref this.m_option_html5_icon); Throw_OnChange( "option_html5_icon" ); } }
		}

		[DataMember]
		public bool option_html5_allow_fullscreen
		{
			get { return (bool)GetConfigProperty("option_html5_allow_fullscreen", this.m_option_html5_allow_fullscreen); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_allow_fullscreen) == false ) { SetConfigProperty<bool>("option_html5_allow_fullscreen", value, ref this.m_option_html5_allow_fullscreen); Throw_OnChange( "option_html5_allow_fullscreen" ); } }
		}

		[DataMember]
		public bool option_html5_interpolate_pixels
		{
			get { return (bool)GetConfigProperty("option_html5_interpolate_pixels", this.m_option_html5_interpolate_pixels); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_interpolate_pixels) == false ) { SetConfigProperty<bool>("option_html5_interpolate_pixels", value, ref this.m_option_html5_interpolate_pixels); Throw_OnChange( "option_html5_interpolate_pixels" ); } }
		}

		[DataMember]
		public bool option_html5_centregame
		{
			get { return (bool)GetConfigProperty("option_html5_centregame", this.m_option_html5_centregame); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_centregame) == false ) { SetConfigProperty<bool>("option_html5_centregame", value, ref this.m_option_html5_centregame); Throw_OnChange( "option_html5_centregame" ); } }
		}

		[DataMember]
		public bool option_html5_usebuiltinparticles
		{
			get { return (bool)GetConfigProperty("option_html5_usebuiltinparticles", this.m_option_html5_usebuiltinparticles); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_usebuiltinparticles) == false ) { SetConfigProperty<bool>("option_html5_usebuiltinparticles", value, ref this.m_option_html5_usebuiltinparticles); Throw_OnChange( "option_html5_usebuiltinparticles" ); } }
		}

		[DataMember]
		public bool option_html5_usebuiltinfont
		{
			get { return (bool)GetConfigProperty("option_html5_usebuiltinfont", this.m_option_html5_usebuiltinfont); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_usebuiltinfont) == false ) { SetConfigProperty<bool>("option_html5_usebuiltinfont", value, ref this.m_option_html5_usebuiltinfont); Throw_OnChange( "option_html5_usebuiltinfont" ); } }
		}

		/// <summary>
		/// For the int properties the direct cast unboxes, so the value from GetConfigProperty must
		/// be a boxed int, not another numeric type.
		/// </summary>
		[DataMember]
		public int option_html5_webgl
		{
			get { return (int)GetConfigProperty("option_html5_webgl", this.m_option_html5_webgl); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_webgl) == false ) { SetConfigProperty<int>("option_html5_webgl", value, ref this.m_option_html5_webgl); Throw_OnChange( "option_html5_webgl" ); } }
		}

		/// <summary>
		/// The scale property defaults to 0 through its field and has no range check in either the
		/// setter or Finalise.
		/// </summary>
		[DataMember]
		public int option_html5_scale
		{
			get { return (int)GetConfigProperty("option_html5_scale", this.m_option_html5_scale); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_scale) == false ) { SetConfigProperty<int>("option_html5_scale", value, ref this.m_option_html5_scale); Throw_OnChange( "option_html5_scale" ); } }
		}

		[DataMember]
		public string option_html5_texture_page
		{
			get { return (string)GetConfigProperty("option_html5_texture_page", this.m_option_html5_texture_page); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_texture_page) == false ) { SetConfigProperty<string>("option_html5_texture_page", value, ref this.m_option_html5_texture_page); Throw_OnChange( "option_html5_texture_page" ); } }
		}

		[DataMember]
		public bool option_html5_use_facebook
		{
			get { return (bool)GetConfigProperty("option_html5_use_facebook", this.m_option_html5_use_facebook); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_use_facebook) == false ) { SetConfigProperty<bool>("option_html5_use_facebook", value, ref this.m_option_html5_use_facebook); Throw_OnChange( "option_html5_use_facebook" ); } }
		}

		[DataMember]
		public string option_html5_facebook_id
		{
			get { return (string)GetConfigProperty("option_html5_facebook_id", this.m_option_html5_facebook_id); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_facebook_id) == false ) { SetConfigProperty<string>("option_html5_facebook_id", value, ref this.m_option_html5_facebook_id); Throw_OnChange( "option_html5_facebook_id" ); } }
		}

		[DataMember]
		public string option_html5_facebook_app_display_name
		{
			get { return (string)GetConfigProperty("option_html5_facebook_app_display_name", this.m_option_html5_facebook_app_display_name); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_facebook_app_display_name) == false ) { SetConfigProperty<string>("option_html5_facebook_app_display_name", value, ref this.m_option_html5_facebook_app_display_name); Throw_OnChange( "option_html5_facebook_app_display_name" ); } }
		}

		[DataMember]
		public bool option_html5_flurry_enable
		{
			get { return (bool)GetConfigProperty("option_html5_flurry_enable", this.m_option_html5_flurry_enable); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_flurry_enable) == false ) { SetConfigProperty<bool>("option_html5_flurry_enable", value, ref this.m_option_html5_flurry_enable); Throw_OnChange( "option_html5_flurry_enable" ); } }
		}

		[DataMember]
		public string option_html5_flurry_id
		{
			get { return (string)GetConfigProperty("option_html5_flurry_id", this.m_option_html5_flurry_id); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_flurry_id) == false ) { SetConfigProperty<string>("option_html5_flurry_id", value, ref this.m_option_html5_flurry_id); Throw_OnChange( "option_html5_flurry_id" ); } }
		}

		[DataMember]
		public bool option_html5_google_analytics_enable
		{
			get { return (bool)GetConfigProperty("option_html5_google_analytics_enable", this.m_option_html5_google_analytics_enable); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_google_analytics_enable) == false ) { SetConfigProperty<bool>("option_html5_google_analytics_enable", value, ref this.m_option_html5_google_analytics_enable); Throw_OnChange( "option_html5_google_analytics_enable" ); } }
		}

		/// <summary>
		/// This is the last of the properties with the shared getter and setter pattern. Finalise
		/// turns a null value into an empty string.
		/// </summary>
		[DataMember]
		public string option_html5_google_tracking_id
		{
			get { return (string)GetConfigProperty("option_html5_google_tracking_id", this.m_option_html5_google_tracking_id); }
			set { if ( m_locked == false && m_deleted == false && ComparePropertyValue(value, option_html5_google_tracking_id) == false ) { SetConfigProperty<string>("option_html5_google_tracking_id", value, ref this.m_option_html5_google_tracking_id); Throw_OnChange( "option_html5_google_tracking_id" ); } }
		}
        
        #region generated MVC methods

        /// <summary>
        /// This model has no sub-models of its own, so it returns exactly the list from the base.
        /// </summary>
        override public List<ModelBase> AllSubMVCModels()
        {
			return base.AllSubMVCModels();
        }

        /// <summary>
        /// CreateAccess receives the controller type and its result is stored untyped in
        /// m_controller. The controller getter casts it back.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMHtml5Options_Controller));
        }

        /// <summary>
        /// This mirrors CreateController for the view; the view getter performs the cast.
        /// </summary>
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMHtml5Options_View));
        }
        /// <summary>
        /// This and the two following overrides only forward to the base, because this class holds
        /// no other MVC object references.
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
        /// <summary>
        /// No collections are owned here, so pushing and popping a configuration only affects
        /// base-class state.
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
        /// The body is empty, so calls routed here for this model do nothing.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        /// <summary>
        /// The body is empty, so no sub-model deltas are added to _configDeltas, which fits
        /// AllSubMVCModels adding none.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
        {
		}
        #endregion generated MVC methods

        /// <summary>
        /// Called after the model has been loaded from the .yy file/GUI to finalise any data from the deprecated loaded format.
        /// </summary>
        override public void Finalise()
        {
            // The repairs below go through the property setters, so they take effect only when the
            // model is neither locked nor deleted. Each one that applies raises a change event.
            // The null checks read through the getters, which go through GetConfigProperty.
            if (this.option_html5_version == null)
            {
                this.option_html5_version = new BuildVersion();
            }
            if (this.option_html5_flurry_id == null)
            {
                this.option_html5_flurry_id = "";
            }
            if (this.option_html5_google_tracking_id == null)
            {
                this.option_html5_google_tracking_id = "";
            }

            // IsNullOrWhiteSpace also catches blank strings. A loaded icon of "   " is replaced
            // with the default path, while the earlier checks only catch null.
            if (string.IsNullOrWhiteSpace(this.option_html5_icon))
            {
                this.option_html5_icon = "${base_options_dir}\\html5\\fav.ico";
            }

            if (string.IsNullOrWhiteSpace(this.option_html5_splash_png))
            {
                this.option_html5_splash_png = "${base_options_dir}\\html5\\splash.png";
            }

            // The base finaliser runs last, so it sees the repaired values of this class.
            base.Finalise();
        }

        /// <summary>
        /// Fixes up deprecated values if they are still in the model, should be called by the setup
        /// actions when the model is first loaded, but after it is completely finalised
        /// </summary>
        override public void FixDeprecatedValues()
        {
            // The stored path, token included, is passed to the file check, and wait() blocks
            // until the result is ready. When the result cast to int is -1, the path is reset to
            // the same default used in the field initializer and in Finalise.
            if ((int)FileAPI.FileSystem.FileExists(this.option_html5_icon, null, null).wait() == -1)
            {
                this.option_html5_icon = "${base_options_dir}\\html5\\fav.ico";
            }
            if ((int)FileAPI.FileSystem.FileExists(this.option_html5_splash_png, null, null).wait() == -1)
            {
                this.option_html5_splash_png = "${base_options_dir}\\html5\\splash.png";
            }
            // The base fix-up runs after the icon and splash checks.
            base.FixDeprecatedValues();
        }
        /// <summary>
        /// The new keyword hides the base Clone and only narrows its return type. The direct cast
        /// throws InvalidCastException if the base returns another type.
        /// </summary>
        public new GMHtml5Options_Model Clone()
        {
            return (GMHtml5Options_Model) base.Clone();
        }
    } 

}
