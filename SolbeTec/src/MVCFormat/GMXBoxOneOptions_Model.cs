/*
 * Holds one project's console build settings: names, publisher details, a version, identifiers,
 * capability flags, manifests, image paths, colours, scaling and texture options, and ratings and
 * language fragments. Every public property reads and writes through the base class's config store
 * (GetConfigProperty and SetConfigProperty), and a private field keeps its own copy. Setters that
 * change something raise Throw_OnChange. Copy and OverwriteWithModel pull the same fields from
 * another instance. Copy can raise per-field events, while OverwriteWithModel records each change
 * in a caller-supplied list. The controller and view objects are only made on first access,
 * through CreateAccess.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// DataContract marks the class as opt-in for contract serialization, so only the members
    /// tagged DataMember below (the public option properties) are written; the private backing
    /// fields and the controller, view and parent accessors are not.
    /// </summary>
    [DataContract]
    public class GMXBoxOneOptions_Model : GMOptionsBase_Model
    {

        /// <summary>
        /// Parses "1.0" again on every read, so each caller gets a fresh MVCVersion value. The
        /// first constructor stamps this onto m_mvcversion.
        /// </summary>
        static internal MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        #region Controller / View properties

        /// <summary>
        /// Hides the base controller with a typed one, so code holding a base-typed reference still
        /// reaches the base member and not this one.
        /// </summary>
        new public GMXBoxOneOptions_Controller controller
        {
            // Creates the controller on first read, then casts. The as-cast yields null rather
            // than throwing if CreateAccess produced an object of another type.
            get { if (m_controller == null) CreateController(); return m_controller as GMXBoxOneOptions_Controller; }
        }

        /// <summary>
        /// Typed view accessor that also hides the base member. It follows the same lazy pattern as
        /// the controller, through CreateView.
        /// </summary>
        new public GMXBoxOneOptions_View view
        {
            // A null m_view triggers CreateView once; later reads return the cached object cast to
            // GMXBoxOneOptions_View.
            get { if (m_view == null) CreateView(); return m_view as GMXBoxOneOptions_View; }
        }

        #endregion


        #region Serialised properties

        /// <summary>
        /// Each backing field's initializer is the property's default, and it is passed to
        /// GetConfigProperty as the value to use alongside the config key. Every property below
        /// repeats the getter and setter pattern described here, keyed by its own name string.
        /// </summary>
        private string m_option_xbone_display_name = "Created with GameMaker Studio 2";
        [DataMember]
        public string option_xbone_display_name
        {
            // The key string must match the property name exactly, because the setter,
            // Throw_OnChange, Copy and OverwriteWithModel all use the same literal. A mismatch
            // would split reads and writes across two entries. The explicit cast throws
            // InvalidCastException if the store hands back a non-string object.
            get { return (string)GetConfigProperty("option_xbone_display_name", m_option_xbone_display_name); }
            // The write is silently dropped, with no exception and no event, when the model is
            // locked or deleted, or when ComparePropertyValue returns true for the new value
            // against the current getter result. The comparison goes through the getter, not the
            // raw field, so it sees the config-resolved value. SetConfigProperty runs before
            // Throw_OnChange, so listeners that read the property see the new value.
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_display_name)){ this.SetConfigProperty<string>("option_xbone_display_name", value, ref m_option_xbone_display_name); Throw_OnChange("option_xbone_display_name"); } }
        }

        private string m_option_xbone_description = "Your Description";
        [DataMember]
        public string option_xbone_description
        {
            get { return (string)GetConfigProperty("option_xbone_description", m_option_xbone_description); }
            // Same guarded write as above. Assigning the current description again passes the lock
            // checks, but if ComparePropertyValue treats the values as equal, no store write and
            // no change event happen.
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_description)){ this.SetConfigProperty<string>("option_xbone_description", value, ref m_option_xbone_description); Throw_OnChange("option_xbone_description"); } }
        }

        private string m_option_xbone_publisher = "Company Name";
        [DataMember]
        public string option_xbone_publisher
        {
            get { return (string)GetConfigProperty("option_xbone_publisher", m_option_xbone_publisher); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_publisher)){ this.SetConfigProperty<string>("option_xbone_publisher", value, ref m_option_xbone_publisher); Throw_OnChange("option_xbone_publisher"); } }
        }

        private string m_option_xbone_publisher_display_name = "Company Display Name";
        [DataMember]
        public string option_xbone_publisher_display_name
        {
            get { return (string)GetConfigProperty("option_xbone_publisher_display_name", m_option_xbone_publisher_display_name); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_publisher_display_name)){ this.SetConfigProperty<string>("option_xbone_publisher_display_name", value, ref m_option_xbone_publisher_display_name); Throw_OnChange("option_xbone_publisher_display_name"); } }
        }

        /// <summary>
        /// A default-constructed BuildVersion; this class does not set its components.
        /// </summary>
        private BuildVersion m_option_xbone_version = new BuildVersion();
        [DataMember]
        public BuildVersion option_xbone_version
        {
            // Unlike the string properties, the cast here is to BuildVersion, so the stored object
            // must be that type or the read throws.
            get { return (BuildVersion)GetConfigProperty("option_xbone_version", m_option_xbone_version); }
            // SetConfigProperty is called with the BuildVersion type argument and the ref to the
            // field, so the store and the field can both be updated in one call. Whether
            // equal-but-distinct versions count as a change depends on ComparePropertyValue.
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_version)){ this.SetConfigProperty<BuildVersion>("option_xbone_version", value, ref m_option_xbone_version); Throw_OnChange("option_xbone_version"); } }
        }

        /// <summary>
        /// The product, title and service config identifiers below all start as empty strings. This
        /// class does no format or length checks on them; any string that passes the setter guard
        /// is stored.
        /// </summary>
        private string m_option_xbone_product_id = "";
        [DataMember]
        public string option_xbone_product_id
        {
            get { return (string)GetConfigProperty("option_xbone_product_id", m_option_xbone_product_id); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_product_id)){ this.SetConfigProperty<string>("option_xbone_product_id", value, ref m_option_xbone_product_id); Throw_OnChange("option_xbone_product_id"); } }
        }

        private string m_option_xbone_title_id = "";
        [DataMember]
        public string option_xbone_title_id
        {
            get { return (string)GetConfigProperty("option_xbone_title_id", m_option_xbone_title_id); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_title_id)){ this.SetConfigProperty<string>("option_xbone_title_id", value, ref m_option_xbone_title_id); Throw_OnChange("option_xbone_title_id"); } }
        }

        private string m_option_xbone_service_config_id = "";
        [DataMember]
        public string option_xbone_service_config_id
        {
            get { return (string)GetConfigProperty("option_xbone_service_config_id", m_option_xbone_service_config_id); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_service_config_id)){ this.SetConfigProperty<string>("option_xbone_service_config_id", value, ref m_option_xbone_service_config_id); Throw_OnChange("option_xbone_service_config_id"); } }
        }

        /// <summary>
        /// The three require flags all default to false. Copy and OverwriteWithModel compare them
        /// by plain bool equality.
        /// </summary>
        private bool m_option_xbone_require_xbox_live = false;
        [DataMember]
        public bool option_xbone_require_xbox_live
        {
            // Casting the stored object to bool unboxes it, which throws if the stored value is
            // not a boxed bool. Even a boxed int would fail here.
            get { return (bool)GetConfigProperty("option_xbone_require_xbox_live", m_option_xbone_require_xbox_live); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_require_xbox_live)){ this.SetConfigProperty<bool>("option_xbone_require_xbox_live", value, ref m_option_xbone_require_xbox_live); Throw_OnChange("option_xbone_require_xbox_live"); } }
        }

        private bool m_option_xbone_require_game_chat = false;
        [DataMember]
        public bool option_xbone_require_game_chat
        {
            get { return (bool)GetConfigProperty("option_xbone_require_game_chat", m_option_xbone_require_game_chat); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_require_game_chat)){ this.SetConfigProperty<bool>("option_xbone_require_game_chat", value, ref m_option_xbone_require_game_chat); Throw_OnChange("option_xbone_require_game_chat"); } }
        }

        private bool m_option_xbone_require_audio_recording = false;
        [DataMember]
        public bool option_xbone_require_audio_recording
        {
            get { return (bool)GetConfigProperty("option_xbone_require_audio_recording", m_option_xbone_require_audio_recording); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_require_audio_recording)){ this.SetConfigProperty<bool>("option_xbone_require_audio_recording", value, ref m_option_xbone_require_audio_recording); Throw_OnChange("option_xbone_require_audio_recording"); } }
        }

        /// <summary>
        /// The two manifest strings default to empty and are kept as opaque text. Nothing here
        /// parses them.
        /// </summary>
        private string m_option_xbone_service_config_manifest = "";
        [DataMember]
        public string option_xbone_service_config_manifest
        {
            get { return (string)GetConfigProperty("option_xbone_service_config_manifest", m_option_xbone_service_config_manifest); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_service_config_manifest)){ this.SetConfigProperty<string>("option_xbone_service_config_manifest", value, ref m_option_xbone_service_config_manifest); Throw_OnChange("option_xbone_service_config_manifest"); } }
        }

        private string m_option_xbone_network_config_manifest = "";
        [DataMember]
        public string option_xbone_network_config_manifest
        {
            get { return (string)GetConfigProperty("option_xbone_network_config_manifest", m_option_xbone_network_config_manifest); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_network_config_manifest)){ this.SetConfigProperty<string>("option_xbone_network_config_manifest", value, ref m_option_xbone_network_config_manifest); Throw_OnChange("option_xbone_network_config_manifest"); } }
        }

        /// <summary>
        /// The ${base_options_dir} token stays literally in the default string; this class performs
        /// no substitution. The doubled backslashes in the literal produce single backslash
        /// separators, so the stored text is ${base_options_dir}\xboxone\SplashScreen.png.
        /// </summary>
        private string m_option_xbone_splash_screen = "${base_options_dir}\\xboxone\\SplashScreen.png";
        [DataMember]
        public string option_xbone_splash_screen
        {
            get { return (string)GetConfigProperty("option_xbone_splash_screen", m_option_xbone_splash_screen); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_splash_screen)){ this.SetConfigProperty<string>("option_xbone_splash_screen", value, ref m_option_xbone_splash_screen); Throw_OnChange("option_xbone_splash_screen"); } }
        }

        /// <summary>
        /// Colour is built from a string here. The splash and logo background defaults use the same
        /// literal, but each field gets its own Colour instance.
        /// </summary>
        private Colour m_option_xbone_splash_screen_colour = new Colour("0xFF464646");
        [DataMember]
        public Colour option_xbone_splash_screen_colour
        {
            get { return (Colour)GetConfigProperty("option_xbone_splash_screen_colour", m_option_xbone_splash_screen_colour); }
            // For Colour, the Copy and OverwriteWithModel checks use Colour's != operator if it
            // defines one; otherwise they compare references. So two equal colours in distinct
            // instances may count as different there, even when ComparePropertyValue here treats
            // them as equal.
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_splash_screen_colour)){ this.SetConfigProperty<Colour>("option_xbone_splash_screen_colour", value, ref m_option_xbone_splash_screen_colour); Throw_OnChange("option_xbone_splash_screen_colour"); } }
        }

        /// <summary>
        /// The four logo paths follow the splash screen's convention: a
        /// ${base_options_dir}-relative default under a logos subfolder, stored verbatim.
        /// </summary>
        private string m_option_xbone_logo_store = "${base_options_dir}\\xboxone\\logos\\StoreLogo.png";
        [DataMember]
        public string option_xbone_logo_store
        {
            get { return (string)GetConfigProperty("option_xbone_logo_store", m_option_xbone_logo_store); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_logo_store)){ this.SetConfigProperty<string>("option_xbone_logo_store", value, ref m_option_xbone_logo_store); Throw_OnChange("option_xbone_logo_store"); } }
        }

        private string m_option_xbone_logo_small = "${base_options_dir}\\xboxone\\logos\\SmallLogo.png";
        [DataMember]
        public string option_xbone_logo_small
        {
            get { return (string)GetConfigProperty("option_xbone_logo_small", m_option_xbone_logo_small); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_logo_small)){ this.SetConfigProperty<string>("option_xbone_logo_small", value, ref m_option_xbone_logo_small); Throw_OnChange("option_xbone_logo_small"); } }
        }

        private string m_option_xbone_logo_large = "${base_options_dir}\\xboxone\\logos\\Logo.png";
        [DataMember]
        public string option_xbone_logo_large
        {
            get { return (string)GetConfigProperty("option_xbone_logo_large", m_option_xbone_logo_large); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_logo_large)){ this.SetConfigProperty<string>("option_xbone_logo_large", value, ref m_option_xbone_logo_large); Throw_OnChange("option_xbone_logo_large"); } }
        }

        private string m_option_xbone_logo_wide = "${base_options_dir}\\xboxone\\logos\\WideLogo.png";
        [DataMember]
        public string option_xbone_logo_wide
        {
            get { return (string)GetConfigProperty("option_xbone_logo_wide", m_option_xbone_logo_wide); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_logo_wide)){ this.SetConfigProperty<string>("option_xbone_logo_wide", value, ref m_option_xbone_logo_wide); Throw_OnChange("option_xbone_logo_wide"); } }
        }

        private Colour m_option_xbone_logo_background_colour = new Colour("0xFF464646");
        [DataMember]
        public Colour option_xbone_logo_background_colour
        {
            get { return (Colour)GetConfigProperty("option_xbone_logo_background_colour", m_option_xbone_logo_background_colour); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_logo_background_colour)){ this.SetConfigProperty<Colour>("option_xbone_logo_background_colour", value, ref m_option_xbone_logo_background_colour); Throw_OnChange("option_xbone_logo_background_colour"); } }
        }

        /// <summary>
        /// Plain int with no range check in the setter. Any int value that passes the guard is
        /// stored as given.
        /// </summary>
        private int m_option_xbone_foreground_text = 0;
        [DataMember]
        public int option_xbone_foreground_text
        {
            get { return (int)GetConfigProperty("option_xbone_foreground_text", m_option_xbone_foreground_text); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_foreground_text)){ this.SetConfigProperty<int>("option_xbone_foreground_text", value, ref m_option_xbone_foreground_text); Throw_OnChange("option_xbone_foreground_text"); } }
        }

        private bool m_option_xbone_interpolate_pixels = false;
        [DataMember]
        public bool option_xbone_interpolate_pixels
        {
            get { return (bool)GetConfigProperty("option_xbone_interpolate_pixels", m_option_xbone_interpolate_pixels); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_interpolate_pixels)){ this.SetConfigProperty<bool>("option_xbone_interpolate_pixels", value, ref m_option_xbone_interpolate_pixels); Throw_OnChange("option_xbone_interpolate_pixels"); } }
        }

        /// <summary>
        /// Also an unchecked int, defaulting to 0. Copy compares it by value, so copying a model
        /// whose scale is also 0 fires no event.
        /// </summary>
        private int m_option_xbone_scale = 0;
        [DataMember]
        public int option_xbone_scale
        {
            get { return (int)GetConfigProperty("option_xbone_scale", m_option_xbone_scale); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_scale)){ this.SetConfigProperty<int>("option_xbone_scale", value, ref m_option_xbone_scale); Throw_OnChange("option_xbone_scale"); } }
        }

        /// <summary>
        /// Texture page size kept as text in a width-x-height form. Because it is a string, the
        /// setter accepts any text, not only sizes of that shape.
        /// </summary>
        private string m_option_xbone_texture_page = "2048x2048";
        [DataMember]
        public string option_xbone_texture_page
        {
            get { return (string)GetConfigProperty("option_xbone_texture_page", m_option_xbone_texture_page); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_texture_page)){ this.SetConfigProperty<string>("option_xbone_texture_page", value, ref m_option_xbone_texture_page); Throw_OnChange("option_xbone_texture_page"); } }
        }

        /// <summary>
        /// Default is a multi-line XML fragment with \n separators and escaped quotes, stored and
        /// returned verbatim as one string. The property does not validate it as XML.
        /// </summary>
        private string m_option_xbone_ratings = "<mx:Ratings Category=\"game\">\n <!-- Insert your title ratings here -->\n <!-- See \"Title Ratings for Xbox One\" white paper -->\n <!-- from developer.xboxlive.com for details -->\n </mx:Ratings>";
        [DataMember]
        public string option_xbone_ratings
        {
            get { return (string)GetConfigProperty("option_xbone_ratings", m_option_xbone_ratings); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_ratings)){ this.SetConfigProperty<string>("option_xbone_ratings", value, ref m_option_xbone_ratings); Throw_OnChange("option_xbone_ratings"); } }
        }

        /// <summary>
        /// Placeholder text made only of XML comments, so by default it declares no language
        /// entries. Like the ratings text, it is stored verbatim.
        /// </summary>
        private string m_option_xbone_languages = "<!-- Add languages you support here -->\n <!-- os_get_language will only return languages listed -->\n <!-- \"en\" is supported by default -->\n <!-- See \"NLS APIs and Localization\" white paper -->\n <!-- from developer.xboxlive.com for info -->";
        [DataMember]
        public string option_xbone_languages
        {
            get { return (string)GetConfigProperty("option_xbone_languages", m_option_xbone_languages); }
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value,option_xbone_languages)){ this.SetConfigProperty<string>("option_xbone_languages", value, ref m_option_xbone_languages); Throw_OnChange("option_xbone_languages"); } }
        }


        /// <summary>
        /// Always reports the base options type, whatever the runtime type; it is not derived from
        /// the instance.
        /// </summary>
        public Type parentType { get { return typeof(GMOptionsBase_Model); } }
        /// <summary>
        /// Returns this same object viewed as GMOptionsBase_Model, not a separate parent instance.
        /// The new modifier hides any base parent member for typed callers.
        /// </summary>
        new public GMOptionsBase_Model parent { get { return this as GMOptionsBase_Model; } }

        #endregion

		#region Constructor / Destructor

        /// <summary>
        /// Constructor for a fresh model. The base constructor runs first with the id and manager,
        /// then the model name and the current MVC version are set.
        /// </summary>
        public GMXBoxOneOptions_Model(Guid _id, ModelManager _pModelManager)
          : base(_id, _pModelManager)
		{
			// Sets the model type name that the base class can use to identify this model kind.
			m_modelName = "GMXBoxOneOptions";
			m_mvcversion = LatestMVCVersion;
		}
		
		/// <summary>
		/// Clone constructor: passes the source to the base as its base type, so the base handles
		/// whatever it copies. Only the name is set here.
		/// </summary>
		public GMXBoxOneOptions_Model(Guid _id, ModelManager _pModelManager, GMXBoxOneOptions_Model _cloneModel)
            : base(_id, _pModelManager, (GMOptionsBase_Model)_cloneModel)
		{
		    // m_mvcversion is not assigned in this constructor, so its value is whatever the base
		    // constructor left for the clone.
		    m_modelName = "GMXBoxOneOptions";
		}

		#endregion

		#region Methods

		/// <summary>
		/// Copies the base portion first, then each xbone backing field that differs. Fields are
		/// assigned directly, bypassing the setters, so m_locked, m_deleted and the config store
		/// are neither checked nor written. For example, target display name "A" and source "B":
		/// the field becomes "B" and, with _sendEvents true, one option_xbone_display_name change
		/// is raised.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
            // The base copy must come before the child fields, so base-level state and events are
            // handled before these per-field notifications.
            base.Copy(_copyModel, _sendEvents);

            // If _copyModel is not this type (including null), the as-cast gives null and only the
            // base portion is copied, with no error.
            GMXBoxOneOptions_Model lChildModel = _copyModel as GMXBoxOneOptions_Model;
            if (lChildModel != null)
            {
                // String != compares contents, so an identical name copied from another instance
                // is skipped and raises no event. The event is raised only after the field is
                // updated.
                if (m_option_xbone_display_name != lChildModel.m_option_xbone_display_name) {m_option_xbone_display_name = lChildModel.m_option_xbone_display_name; if (_sendEvents) {Throw_OnChange("option_xbone_display_name");} }
                if (m_option_xbone_description != lChildModel.m_option_xbone_description) {m_option_xbone_description = lChildModel.m_option_xbone_description; if (_sendEvents) {Throw_OnChange("option_xbone_description");} }
                if (m_option_xbone_publisher != lChildModel.m_option_xbone_publisher) {m_option_xbone_publisher = lChildModel.m_option_xbone_publisher; if (_sendEvents) {Throw_OnChange("option_xbone_publisher");} }
                if (m_option_xbone_publisher_display_name != lChildModel.m_option_xbone_publisher_display_name) {m_option_xbone_publisher_display_name = lChildModel.m_option_xbone_publisher_display_name; if (_sendEvents) {Throw_OnChange("option_xbone_publisher_display_name");} }
                // BuildVersion is compared with its own != if defined, else by reference. On a
                // difference, the source's value is assigned to this field directly.
                if (m_option_xbone_version != lChildModel.m_option_xbone_version) { m_option_xbone_version = lChildModel.m_option_xbone_version; if (_sendEvents) { Throw_OnChange("option_xbone_version"); } }
                if (m_option_xbone_product_id != lChildModel.m_option_xbone_product_id) {m_option_xbone_product_id = lChildModel.m_option_xbone_product_id; if (_sendEvents) {Throw_OnChange("option_xbone_product_id");} }
                if (m_option_xbone_title_id != lChildModel.m_option_xbone_title_id) {m_option_xbone_title_id = lChildModel.m_option_xbone_title_id; if (_sendEvents) {Throw_OnChange("option_xbone_title_id");} }
                if (m_option_xbone_service_config_id != lChildModel.m_option_xbone_service_config_id) {m_option_xbone_service_config_id = lChildModel.m_option_xbone_service_config_id; if (_sendEvents) {Throw_OnChange("option_xbone_service_config_id");} }
                if (m_option_xbone_require_xbox_live != lChildModel.m_option_xbone_require_xbox_live) {m_option_xbone_require_xbox_live = lChildModel.m_option_xbone_require_xbox_live; if (_sendEvents) {Throw_OnChange("option_xbone_require_xbox_live");} }
                if (m_option_xbone_require_game_chat != lChildModel.m_option_xbone_require_game_chat) {m_option_xbone_require_game_chat = lChildModel.m_option_xbone_require_game_chat; if (_sendEvents) {Throw_OnChange("option_xbone_require_game_chat");} }
                if (m_option_xbone_require_audio_recording != lChildModel.m_option_xbone_require_audio_recording) {m_option_xbone_require_audio_recording = lChildModel.m_option_xbone_require_audio_recording; if (_sendEvents) {Throw_OnChange("option_xbone_require_audio_recording");} }
                if (m_option_xbone_service_config_manifest != lChildModel.m_option_xbone_service_config_manifest) {m_option_xbone_service_config_manifest = lChildModel.m_option_xbone_service_config_manifest; if (_sendEvents) {Throw_OnChange("option_xbone_service_config_manifest");} }
                if (m_option_xbone_network_config_manifest != lChildModel.m_option_xbone_network_config_manifest) {m_option_xbone_network_config_manifest = lChildModel.m_option_xbone_network_config_manifest; if (_sendEvents) {Throw_OnChange("option_xbone_network_config_manifest");} }
                if (m_option_xbone_splash_screen != lChildModel.m_option_xbone_splash_screen) {m_option_xbone_splash_screen = lChildModel.m_option_xbone_splash_screen; if (_sendEvents) {Throw_OnChange("option_xbone_splash_screen");} }
                // Colour fields use the same comparison rule as the version above; the source's
                // Colour value is assigned directly, not built anew.
                if (m_option_xbone_splash_screen_colour != lChildModel.m_option_xbone_splash_screen_colour) { m_option_xbone_splash_screen_colour = lChildModel.m_option_xbone_splash_screen_colour; if (_sendEvents) { Throw_OnChange("option_xbone_splash_screen_colour"); } }
                if (m_option_xbone_logo_store != lChildModel.m_option_xbone_logo_store) {m_option_xbone_logo_store = lChildModel.m_option_xbone_logo_store; if (_sendEvents) {Throw_OnChange("option_xbone_logo_store");} }
                if (m_option_xbone_logo_small != lChildModel.m_option_xbone_logo_small) {m_option_xbone_logo_small = lChildModel.m_option_xbone_logo_small; if (_sendEvents) {Throw_OnChange("option_xbone_logo_small");} }
                if (m_option_xbone_logo_large != lChildModel.m_option_xbone_logo_large) {m_option_xbone_logo_large = lChildModel.m_option_xbone_logo_large; if (_sendEvents) {Throw_OnChange("option_xbone_logo_large");} }
                if (m_option_xbone_logo_wide != lChildModel.m_option_xbone_logo_wide) {m_option_xbone_logo_wide = lChildModel.m_option_xbone_logo_wide; if (_sendEvents) {Throw_OnChange("option_xbone_logo_wide");} }
                if (m_option_xbone_logo_background_colour != lChildModel.m_option_xbone_logo_background_colour) { m_option_xbone_logo_background_colour = lChildModel.m_option_xbone_logo_background_colour; if (_sendEvents) { Throw_OnChange("option_xbone_logo_background_colour"); } }
                // Int and bool fields compare by value, so only a real change, such as source
                // scale 2 against target 0, triggers the assignment and event.
                if (m_option_xbone_foreground_text != lChildModel.m_option_xbone_foreground_text) {m_option_xbone_foreground_text = lChildModel.m_option_xbone_foreground_text; if (_sendEvents) {Throw_OnChange("option_xbone_foreground_text");} }
                if (m_option_xbone_interpolate_pixels != lChildModel.m_option_xbone_interpolate_pixels) {m_option_xbone_interpolate_pixels = lChildModel.m_option_xbone_interpolate_pixels; if (_sendEvents) {Throw_OnChange("option_xbone_interpolate_pixels");} }
                if (m_option_xbone_scale != lChildModel.m_option_xbone_scale) {m_option_xbone_scale = lChildModel.m_option_xbone_scale; if (_sendEvents) {Throw_OnChange("option_xbone_scale");} }
                if (m_option_xbone_texture_page != lChildModel.m_option_xbone_texture_page) {m_option_xbone_texture_page = lChildModel.m_option_xbone_texture_page; if (_sendEvents) {Throw_OnChange("option_xbone_texture_page");} }
                if (m_option_xbone_ratings != lChildModel.m_option_xbone_ratings) {m_option_xbone_ratings = lChildModel.m_option_xbone_ratings; if (_sendEvents) {Throw_OnChange("option_xbone_ratings");} }
                if (m_option_xbone_languages != lChildModel.m_option_xbone_languages) {m_option_xbone_languages = lChildModel.m_option_xbone_languages; if (_sendEvents) {Throw_OnChange("option_xbone_languages");} }
            }
		}

        /// <summary>
        /// Same field-by-field transfer as Copy, but instead of firing events it appends one
        /// ModelPropertyChange per changed field to _changeList, leaving the caller to decide when
        /// to announce them.
        /// </summary>
        internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // The base call runs first and receives the same list, so base-level changes precede
            // the xbone entries in _changeList.
            base.OverwriteWithModel(_copyModel, _changeList);

            // A non-matching or null model leaves the xbone fields untouched, so only what the
            // base added ends up in the list.
            GMXBoxOneOptions_Model lChildModel = _copyModel as GMXBoxOneOptions_Model;
            if (lChildModel != null)
            {
                // _changeList.Add is reached only when a field differs, so a null list is harmless
                // when nothing differs but throws NullReferenceException on the first difference.
                // Each entry names this model and the property key.
                if (m_option_xbone_display_name != lChildModel.m_option_xbone_display_name) {m_option_xbone_display_name = lChildModel.m_option_xbone_display_name; _changeList.Add(new ModelPropertyChange(this, "option_xbone_display_name")); }
                if (m_option_xbone_description != lChildModel.m_option_xbone_description) {m_option_xbone_description = lChildModel.m_option_xbone_description; _changeList.Add(new ModelPropertyChange(this, "option_xbone_description")); }
                if (m_option_xbone_publisher != lChildModel.m_option_xbone_publisher) {m_option_xbone_publisher = lChildModel.m_option_xbone_publisher; _changeList.Add(new ModelPropertyChange(this, "option_xbone_publisher")); }
                if (m_option_xbone_publisher_display_name != lChildModel.m_option_xbone_publisher_display_name) {m_option_xbone_publisher_display_name = lChildModel.m_option_xbone_publisher_display_name; _changeList.Add(new ModelPropertyChange(this, "option_xbone_publisher_display_name")); }
                // Version differences are detected with the same != rule as in Copy and are
                // recorded under option_xbone_version.
                if (m_option_xbone_version != lChildModel.m_option_xbone_version) {m_option_xbone_version = lChildModel.m_option_xbone_version; _changeList.Add(new ModelPropertyChange(this, "option_xbone_version")); }
                if (m_option_xbone_product_id != lChildModel.m_option_xbone_product_id) {m_option_xbone_product_id = lChildModel.m_option_xbone_product_id; _changeList.Add(new ModelPropertyChange(this, "option_xbone_product_id")); }
                if (m_option_xbone_title_id != lChildModel.m_option_xbone_title_id) {m_option_xbone_title_id = lChildModel.m_option_xbone_title_id; _changeList.Add(new ModelPropertyChange(this, "option_xbone_title_id")); }
                if (m_option_xbone_service_config_id != lChildModel.m_option_xbone_service_config_id) {m_option_xbone_service_config_id = lChildModel.m_option_xbone_service_config_id; _changeList.Add(new ModelPropertyChange(this, "option_xbone_service_config_id")); }
                if (m_option_xbone_require_xbox_live != lChildModel.m_option_xbone_require_xbox_live) {m_option_xbone_require_xbox_live = lChildModel.m_option_xbone_require_xbox_live; _changeList.Add(new ModelPropertyChange(this, "option_xbone_require_xbox_live")); }
                if (m_option_xbone_require_game_chat != lChildModel.m_option_xbone_require_game_chat) {m_option_xbone_require_game_chat = lChildModel.m_option_xbone_require_game_chat; _changeList.Add(new ModelPropertyChange(this, "option_xbone_require_game_chat")); }
                if (m_option_xbone_require_audio_recording != lChildModel.m_option_xbone_require_audio_recording) {m_option_xbone_require_audio_recording = lChildModel.m_option_xbone_require_audio_recording; _changeList.Add(new ModelPropertyChange(this, "option_xbone_require_audio_recording")); }
                if (m_option_xbone_service_config_manifest != lChildModel.m_option_xbone_service_config_manifest) {m_option_xbone_service_config_manifest = lChildModel.m_option_xbone_service_config_manifest; _changeList.Add(new ModelPropertyChange(this, "option_xbone_service_config_manifest")); }
                if (m_option_xbone_network_config_manifest != lChildModel.m_option_xbone_network_config_manifest) {m_option_xbone_network_config_manifest = lChildModel.m_option_xbone_network_config_manifest; _changeList.Add(new ModelPropertyChange(this, "option_xbone_network_config_manifest")); }
                if (m_option_xbone_splash_screen != lChildModel.m_option_xbone_splash_screen) {m_option_xbone_splash_screen = lChildModel.m_option_xbone_splash_screen; _changeList.Add(new ModelPropertyChange(this, "option_xbone_splash_screen")); }
                if (m_option_xbone_splash_screen_colour != lChildModel.m_option_xbone_splash_screen_colour) {m_option_xbone_splash_screen_colour = lChildModel.m_option_xbone_splash_screen_colour; _changeList.Add(new ModelPropertyChange(this, "option_xbone_splash_screen_colour")); }
                if (m_option_xbone_logo_store != lChildModel.m_option_xbone_logo_store) {m_option_xbone_logo_store = lChildModel.m_option_xbone_logo_store; _changeList.Add(new ModelPropertyChange(this, "option_xbone_logo_store")); }
                if (m_option_xbone_logo_small != lChildModel.m_option_xbone_logo_small) {m_option_xbone_logo_small = lChildModel.m_option_xbone_logo_small; _changeList.Add(new ModelPropertyChange(this, "option_xbone_logo_small")); }
                if (m_option_xbone_logo_large != lChildModel.m_option_xbone_logo_large) {m_option_xbone_logo_large = lChildModel.m_option_xbone_logo_large; _changeList.Add(new ModelPropertyChange(this, "option_xbone_logo_large")); }
                if (m_option_xbone_logo_wide != lChildModel.m_option_xbone_logo_wide) {m_option_xbone_logo_wide = lChildModel.m_option_xbone_logo_wide; _changeList.Add(new ModelPropertyChange(this, "option_xbone_logo_wide")); }
                if (m_option_xbone_logo_background_colour != lChildModel.m_option_xbone_logo_background_colour) {m_option_xbone_logo_background_colour = lChildModel.m_option_xbone_logo_background_colour; _changeList.Add(new ModelPropertyChange(this, "option_xbone_logo_background_colour")); }
                if (m_option_xbone_foreground_text != lChildModel.m_option_xbone_foreground_text) {m_option_xbone_foreground_text = lChildModel.m_option_xbone_foreground_text; _changeList.Add(new ModelPropertyChange(this, "option_xbone_foreground_text")); }
                if (m_option_xbone_interpolate_pixels != lChildModel.m_option_xbone_interpolate_pixels) {m_option_xbone_interpolate_pixels = lChildModel.m_option_xbone_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_xbone_interpolate_pixels")); }
                if (m_option_xbone_scale != lChildModel.m_option_xbone_scale) {m_option_xbone_scale = lChildModel.m_option_xbone_scale; _changeList.Add(new ModelPropertyChange(this, "option_xbone_scale")); }
                if (m_option_xbone_texture_page != lChildModel.m_option_xbone_texture_page) {m_option_xbone_texture_page = lChildModel.m_option_xbone_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_xbone_texture_page")); }
                if (m_option_xbone_ratings != lChildModel.m_option_xbone_ratings) {m_option_xbone_ratings = lChildModel.m_option_xbone_ratings; _changeList.Add(new ModelPropertyChange(this, "option_xbone_ratings")); }
                // With all 26 fields equal, no entries are added here; with every field different,
                // 26 entries are appended in declaration order.
                if (m_option_xbone_languages != lChildModel.m_option_xbone_languages) {m_option_xbone_languages = lChildModel.m_option_xbone_languages; _changeList.Add(new ModelPropertyChange(this, "option_xbone_languages")); }
            }
        }

		/// <summary>
		/// Adds no sub-models of its own and returns the base list unchanged.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}

		#endregion
		
		#region Implementation

		/// <summary>
		/// Called lazily from the controller getter when m_controller is null. The result is stored
		/// in m_controller so later reads reuse the same object.
		/// </summary>
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMXBoxOneOptions_Controller));
		}
		
		/// <summary>
		/// View counterpart of CreateController, invoked by the view getter on first access.
		/// </summary>
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMXBoxOneOptions_View));
		}
		
		/// <summary>
		/// This and the following lifecycle and config overrides only forward to the base. No xbone
		/// field holds MVC object references or per-config collections needing extra work.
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
		/// Forwards the config name to the base unchanged. No child collections are pushed for this
		/// model.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}
		
		/// <summary>
		/// Mirror of PushConfig_Collections: only the base's collections are popped.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		
	    /// <summary>
	    /// Empty override, so nothing is run for this model when this hook is called with a method
	    /// and its parameters.
	    /// </summary>
	    protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
	    {
	    }

	    /// <summary>
	    /// Empty override: no sub-model deltas are added to _configDeltas, leaving the dictionary
	    /// as the caller passed it.
	    /// </summary>
	    protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
	    {
	    }
		
		#endregion Implementation

        /// <summary>
        /// Hides the base Clone to return the concrete type, so callers need no cast of their own.
        /// </summary>
        new public GMXBoxOneOptions_Model Clone()
        {
            // The cast throws InvalidCastException if base.Clone returns an object of another
            // type; a null result passes through as null.
            return (GMXBoxOneOptions_Model)base.Clone();
        }

	} // GMXBoxOneOptions_Model
	
} // SolbeTec.MVCFormat
