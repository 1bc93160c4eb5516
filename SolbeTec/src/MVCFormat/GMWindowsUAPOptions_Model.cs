/*
 * Keeps the build options for the windowsuap target as one serializable model. Each option has a
 * private field that holds its default and a public [DataMember] property. The property reads
 * through GetConfigProperty and writes through SetConfigProperty behind a lock, deleted and
 * equality guard, then raises Throw_OnChange with the option's key string. Copy and
 * OverwriteWithModel take every field from another instance of this class, one at a time in
 * declaration order, and either fire change events or append ModelPropertyChange records. The
 * controller and view are created on first access through CreateAccess, and Finalise puts back
 * defaults for three strings left null before handing on to the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.MVCFormat
{
    //C# represntationof GMWindowsUAPOptions_Model
    [DataContract]
    public class GMWindowsUAPOptions_Model : GMOptionsBase_Model
    {
        /// <summary>
        /// Backing fields. Each initializer is the value an instance starts with when it is built
        /// by a constructor. Its property passes each field to GetConfigProperty and
        /// SetConfigProperty, and Copy and OverwriteWithModel read and write the fields directly.
        /// Renaming an option means updating its field, its property, both copy methods and the
        /// matching key string literals in each of them.
        /// </summary>
        string m_option_windowsuap_display_name = @"Created with GameMaker Studio 2";
        /// <summary>
        /// Placeholder text that stays until it is assigned through the property or copied in from
        /// another model. Nothing in this class replaces it.
        /// </summary>
        string m_option_windowsuap_package_name = @"YourPackageName";
        string m_option_windowsuap_publisher_display_name = @"YourPublisherName";
        string m_option_windowsuap_package_display_name = @"YourPackageDisplayName";
        /// <summary>
        /// Built with the parameterless BuildVersion constructor. Copy and OverwriteWithModel
        /// decide whether it changed with !=, so "different" means whatever inequality BuildVersion
        /// defines.
        /// </summary>
        BuildVersion m_option_windowsuap_version = new BuildVersion(); 
        /// <summary>
        /// The four orientation flags all start true and are independent booleans. Nothing in this
        /// class checks that at least one stays set, so all four false is stored as given.
        /// </summary>
        bool m_option_windowsuap_orient_portrait = true;
        bool m_option_windowsuap_orient_portrait_flipped = true;
        bool m_option_windowsuap_orient_landscape = true;
        bool m_option_windowsuap_orient_landscape_flipped = true;
        /// <summary>
        /// The logo and splash paths are kept as text containing the ${base_options_dir} token.
        /// This class never expands the token or checks that the file exists, so any expansion
        /// happens wherever the value is read.
        /// </summary>
        string m_option_windowsuap_small_logo = @"${base_options_dir}\windowsuap\logos\SmallLogo.scale-100.png";
        string m_option_windowsuap_smallish_logo = @"${base_options_dir}\windowsuap\logos\SmallishLogo.scale-100.png";
        string m_option_windowsuap_store_logo = @"${base_options_dir}\windowsuap\logos\StoreLogo.scale-100.png";
        string m_option_windowsuap_logo = @"${base_options_dir}\windowsuap\logos\Logo.scale-100.png";
        /// <summary>
        /// The Colour constructor builds this colour from a hex string. The splash background
        /// further down uses the same default text.
        /// </summary>
        Colour m_option_windowsuap_logo_background_colour = new Colour(@"0xff000000"); 
        int m_option_windowsuap_logo_foreground_text = 0;
        string m_option_windowsuap_wide_logo = @"${base_options_dir}\windowsuap\logos\WideLogo.scale-100.png";
        string m_option_windowsuap_large_logo = @"${base_options_dir}\windowsuap\logos\LargeLogo.scale-100.png";
        string m_option_windowsuap_splash_png = @"${base_options_dir}\windowsuap\splash\SplashScreen.scale-100.png";
        Colour m_option_windowsuap_splash_background_colour = new Colour(@"0xff000000"); 
        /// <summary>
        /// Display and window flags each have their own initializer and setter, and no combination
        /// of them is rejected here.
        /// </summary>
        bool m_option_windowsuap_interpolate_pixels = false;
        bool m_option_windowsuap_display_cursor = true;
        bool m_option_windowsuap_start_fullscreen = false;
        bool m_option_windowsuap_allow_fullscreen_switching = false;
        bool m_option_windowsuap_use_synchronization = true;
        /// <summary>
        /// Stored as an int with default 0. The setter accepts any int, including negatives,
        /// because this class enforces no range.
        /// </summary>
        int m_option_windowsuap_scale = 0;
        /// <summary>
        /// The texture page size is kept as a width-by-height string, such as 2048x2048, rather
        /// than as two numbers. Nothing here parses or validates the format.
        /// </summary>
        string m_option_windowsuap_texture_page = @"2048x2048";
        /// <summary>
        /// The signing certificate path uses the same token form as the logo paths. This model
        /// stores it as text and does not load it.
        /// </summary>
        string m_option_windowsuap_certificate_location = @"${base_options_dir}\windowsuap\keys\WinUWPRunner_TemporaryKey.pfx";
        /// <summary>
        /// Finalise assigns this same initializer text back if the property reads as null.
        /// </summary>
        string m_option_windowsuap_certificate_publishername = @"CN=Sandbox";
        int m_option_windowsuap_native_cpu = 0;
        bool m_option_windowsuap_internet_capable = false;
        bool m_option_windowsuap_microphone_capable = false;
        bool m_option_windowsuap_iap_sandbox = false;
        /// <summary>
        /// The two target platform version strings share one default. Finalise re-applies it to
        /// either one that reads back null, so these initializers and the literals in Finalise must
        /// change together.
        /// </summary>
        string m_option_windowsuap_target_platform_version = @"10.0.15063.0";
        string m_option_windowsuap_target_platform_min_version = @"10.0.15063.0";
        bool m_option_windowsuap_xbox_live = false;
        bool m_option_windowsuap_xbox_live_creators_program = false;
        /// <summary>
        /// Title id is kept as an int. The getter's (int) cast is an unboxing, so if
        /// GetConfigProperty returned any other boxed numeric type, it would throw
        /// InvalidCastException instead of converting.
        /// </summary>
        int m_option_windowsuap_xbox_live_title_id = 0;
        /// <summary>
        /// Kept as a string rather than a Guid, so the setter accepts any text and no format check
        /// takes place in this class.
        /// </summary>
        string m_option_windowsuap_xbox_live_scid = @"00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// The version is parsed from the literal each time it is read. The first constructor
        /// stamps new instances with it through m_mvcversion.
        /// </summary>
        static internal MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        /// <summary>
        /// Constructor for a new model. Field initializers run before the base constructor, so
        /// every option already holds its default when the model name string is set here.
        /// </summary>
        public GMWindowsUAPOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager) 
        {
            // set model name property when constructed through _id, _pModelManager constructor
            m_modelName = "GMWindowsUAPOptions";
            // Reading LatestMVCVersion here parses 1.0 again, so each new instance is stamped with
            // the current model format version.
            m_mvcversion = LatestMVCVersion;
        }
        
        /// <summary>
        /// Clone constructor. It passes the source model to the base constructor and sets the model
        /// name. It copies no option fields from _cloneModel itself, so any copying of options
        /// depends on what the base constructor does with it.
        /// </summary>
        public GMWindowsUAPOptions_Model(Guid _id, ModelManager _pModelManager, GMWindowsUAPOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel) 
        {
            // set model name property when constructed through _id, _pModelManager, _cloneModel constructor
            m_modelName = "GMWindowsUAPOptions";
        }
        
        //expose inherited views and controllers:
        public new GMWindowsUAPOptions_Controller controller
        {
            // Created on first use: the first read calls CreateController, which stores the result
            // of CreateAccess in m_controller, and later reads reuse it. The as-cast returns null
            // rather than throwing if m_controller holds another type. Because the property is
            // declared new, code holding a base-typed reference reaches the base member instead.
            get {   
                    if (m_controller == null) 
                        CreateController();
                    return m_controller as GMWindowsUAPOptions_Controller; 
                }
        }

        public new GMWindowsUAPOptions_View view
        {
            // Works the same way as controller: CreateView fills m_view on the first read, and the
            // as-cast to GMWindowsUAPOptions_View returns null instead of throwing if another type
            // was stored.
            get { 
                    if (m_view == null) 
                        CreateView();
                    return m_view as GMWindowsUAPOptions_View; 
                }
        }

        public Type parentType
        {
            // Reports the base options model type. It pairs with parent, which returns this same
            // instance typed as the base.
            get { return typeof(GMOptionsBase_Model); }
        }

        public GMOptionsBase_Model parent
        {
            // There is no separate parent object: the model returns itself, upcast, so anything
            // done through parent acts on this instance.
            get { return this; }
        }

        // Implement public properties to access the underlying data
        [DataMember]
        public string option_windowsuap_display_name
        {
            // Reads by key: the property name string and the backing field go to
            // GetConfigProperty, and the returned object is cast back to string. The key must
            // match the string used in the setter, in Throw_OnChange and in both copy methods;
            // otherwise reads and change notifications name different options.
            get { return (string)GetConfigProperty("option_windowsuap_display_name", m_option_windowsuap_display_name); }
            // The write is dropped silently if m_locked or m_deleted is set, or if
            // ComparePropertyValue finds the new value equal to what the getter returns now.
            // Comparing against the getter rather than the field means the check uses the
            // looked-up value. Example: if display name reads "A", assigning "A" does nothing and
            // raises no event; assigning "B" calls SetConfigProperty with the field by ref, then
            // Throw_OnChange with the key.
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_display_name))) { SetConfigProperty<string>("option_windowsuap_display_name", value, ref m_option_windowsuap_display_name); Throw_OnChange("option_windowsuap_display_name"); } }
        }
        
        /// <summary>
        /// Read by key and written behind the same guard as the display name. The default comes
        /// from the field initializer, and no character or length check is applied here.
        /// </summary>
        [DataMember]
        public string option_windowsuap_package_name
        {
            get { return (string)GetConfigProperty("option_windowsuap_package_name", m_option_windowsuap_package_name); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_package_name))) { SetConfigProperty<string>("option_windowsuap_package_name", value, ref m_option_windowsuap_package_name); Throw_OnChange("option_windowsuap_package_name"); } }
        }
        
        /// <summary>
        /// Guarded string option. A null assignment goes to ComparePropertyValue and is stored if
        /// judged different, since nothing here rejects null.
        /// </summary>
        [DataMember]
        public string option_windowsuap_publisher_display_name
        {
            get { return (string)GetConfigProperty("option_windowsuap_publisher_display_name", m_option_windowsuap_publisher_display_name); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_publisher_display_name))) { SetConfigProperty<string>("option_windowsuap_publisher_display_name", value, ref m_option_windowsuap_publisher_display_name); Throw_OnChange("option_windowsuap_publisher_display_name"); } }
        }
        
        /// <summary>
        /// Guarded string option. Unlike the target platform versions, Finalise does not repair a
        /// null here.
        /// </summary>
        [DataMember]
        public string option_windowsuap_package_display_name
        {
            get { return (string)GetConfigProperty("option_windowsuap_package_display_name", m_option_windowsuap_package_display_name); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_package_display_name))) { SetConfigProperty<string>("option_windowsuap_package_display_name", value, ref m_option_windowsuap_package_display_name); Throw_OnChange("option_windowsuap_package_display_name"); } }
        }
        
        /// <summary>
        /// BuildVersion option. The getter casts the looked-up result to BuildVersion, and the
        /// setter passes the value to ComparePropertyValue, so the setter's equality test is
        /// decided there rather than by the != used in Copy.
        /// </summary>
        [DataMember]
        public BuildVersion option_windowsuap_version
        {
            get { return (BuildVersion)GetConfigProperty("option_windowsuap_version", m_option_windowsuap_version); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_version))) { SetConfigProperty<BuildVersion>("option_windowsuap_version", value, ref m_option_windowsuap_version); Throw_OnChange("option_windowsuap_version"); } }
        }
        
        /// <summary>
        /// Orientation flag. The getter unboxes to bool, so GetConfigProperty has to return a boxed
        /// bool for this key or the cast throws.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_orient_portrait
        {
            get { return (bool)GetConfigProperty("option_windowsuap_orient_portrait", m_option_windowsuap_orient_portrait); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_orient_portrait))) { SetConfigProperty<bool>("option_windowsuap_orient_portrait", value, ref m_option_windowsuap_orient_portrait); Throw_OnChange("option_windowsuap_orient_portrait"); } }
        }
        
        /// <summary>
        /// Set independently of the plain portrait flag. Changing one raises a change event only
        /// for its own key.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_orient_portrait_flipped
        {
            get { return (bool)GetConfigProperty("option_windowsuap_orient_portrait_flipped", m_option_windowsuap_orient_portrait_flipped); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_orient_portrait_flipped))) { SetConfigProperty<bool>("option_windowsuap_orient_portrait_flipped", value, ref m_option_windowsuap_orient_portrait_flipped); Throw_OnChange("option_windowsuap_orient_portrait_flipped"); } }
        }
        
        /// <summary>
        /// Guarded bool option. While the model is locked, assigning to it leaves the stored value
        /// unchanged, with no exception and no event.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_orient_landscape
        {
            get { return (bool)GetConfigProperty("option_windowsuap_orient_landscape", m_option_windowsuap_orient_landscape); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_orient_landscape))) { SetConfigProperty<bool>("option_windowsuap_orient_landscape", value, ref m_option_windowsuap_orient_landscape); Throw_OnChange("option_windowsuap_orient_landscape"); } }
        }
        
        /// <summary>
        /// Last orientation flag. Copy and OverwriteWithModel handle the four in declaration order,
        /// so their events or change entries follow that order.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_orient_landscape_flipped
        {
            get { return (bool)GetConfigProperty("option_windowsuap_orient_landscape_flipped", m_option_windowsuap_orient_landscape_flipped); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_orient_landscape_flipped))) { SetConfigProperty<bool>("option_windowsuap_orient_landscape_flipped", value, ref m_option_windowsuap_orient_landscape_flipped); Throw_OnChange("option_windowsuap_orient_landscape_flipped"); } }
        }
        
        /// <summary>
        /// Path option. The value is stored as given, so a path without the ${base_options_dir}
        /// token is kept literally.
        /// </summary>
        [DataMember]
        public string option_windowsuap_small_logo
        {
            get { return (string)GetConfigProperty("option_windowsuap_small_logo", m_option_windowsuap_small_logo); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_small_logo))) { SetConfigProperty<string>("option_windowsuap_small_logo", value, ref m_option_windowsuap_small_logo); Throw_OnChange("option_windowsuap_small_logo"); } }
        }
        
        /// <summary>
        /// Guarded path option. ComparePropertyValue decides whether the text differs, and an equal
        /// path causes neither a write nor an event.
        /// </summary>
        [DataMember]
        public string option_windowsuap_smallish_logo
        {
            get { return (string)GetConfigProperty("option_windowsuap_smallish_logo", m_option_windowsuap_smallish_logo); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_smallish_logo))) { SetConfigProperty<string>("option_windowsuap_smallish_logo", value, ref m_option_windowsuap_smallish_logo); Throw_OnChange("option_windowsuap_smallish_logo"); } }
        }
        
        /// <summary>
        /// Store logo path. A deleted model ignores assignments, so after m_deleted is set the
        /// value can still be read but not changed.
        /// </summary>
        [DataMember]
        public string option_windowsuap_store_logo
        {
            get { return (string)GetConfigProperty("option_windowsuap_store_logo", m_option_windowsuap_store_logo); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_store_logo))) { SetConfigProperty<string>("option_windowsuap_store_logo", value, ref m_option_windowsuap_store_logo); Throw_OnChange("option_windowsuap_store_logo"); } }
        }
        
        /// <summary>
        /// Main logo path option. Setting it to the path the getter already returns does nothing.
        /// </summary>
        [DataMember]
        public string option_windowsuap_logo
        {
            get { return (string)GetConfigProperty("option_windowsuap_logo", m_option_windowsuap_logo); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_logo))) { SetConfigProperty<string>("option_windowsuap_logo", value, ref m_option_windowsuap_logo); Throw_OnChange("option_windowsuap_logo"); } }
        }
        
        /// <summary>
        /// Colour option. The getter casts to Colour, and the setter's equality test goes through
        /// ComparePropertyValue. By default the Colour is built from a hex string.
        /// </summary>
        [DataMember]
        public Colour option_windowsuap_logo_background_colour
        {
            get { return (Colour)GetConfigProperty("option_windowsuap_logo_background_colour", m_option_windowsuap_logo_background_colour); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_logo_background_colour))) { SetConfigProperty<Colour>("option_windowsuap_logo_background_colour", value, ref m_option_windowsuap_logo_background_colour); Throw_OnChange("option_windowsuap_logo_background_colour"); } }
        }
        
        /// <summary>
        /// Int option with default 0. The getter's (int) cast is an unboxing, so the value must
        /// come back as a boxed int, not a long or a short.
        /// </summary>
        [DataMember]
        public int option_windowsuap_logo_foreground_text
        {
            get { return (int)GetConfigProperty("option_windowsuap_logo_foreground_text", m_option_windowsuap_logo_foreground_text); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_logo_foreground_text))) { SetConfigProperty<int>("option_windowsuap_logo_foreground_text", value, ref m_option_windowsuap_logo_foreground_text); Throw_OnChange("option_windowsuap_logo_foreground_text"); } }
        }
        
        /// <summary>
        /// Wide logo path. Throw_OnChange is called with the key string, so the event names this
        /// option, not the backing field.
        /// </summary>
        [DataMember]
        public string option_windowsuap_wide_logo
        {
            get { return (string)GetConfigProperty("option_windowsuap_wide_logo", m_option_windowsuap_wide_logo); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_wide_logo))) { SetConfigProperty<string>("option_windowsuap_wide_logo", value, ref m_option_windowsuap_wide_logo); Throw_OnChange("option_windowsuap_wide_logo"); } }
        }
        
        /// <summary>
        /// Large logo path. The setter's three conditions are checked left to right with
        /// short-circuit &amp;&amp;, so the comparison with the current value is skipped entirely
        /// when the model is locked or deleted.
        /// </summary>
        [DataMember]
        public string option_windowsuap_large_logo
        {
            get { return (string)GetConfigProperty("option_windowsuap_large_logo", m_option_windowsuap_large_logo); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_large_logo))) { SetConfigProperty<string>("option_windowsuap_large_logo", value, ref m_option_windowsuap_large_logo); Throw_OnChange("option_windowsuap_large_logo"); } }
        }
        
        /// <summary>
        /// Splash image path. Like the logos, it defaults to a file under the windowsuap folder of
        /// the ${base_options_dir} token.
        /// </summary>
        [DataMember]
        public string option_windowsuap_splash_png
        {
            get { return (string)GetConfigProperty("option_windowsuap_splash_png", m_option_windowsuap_splash_png); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_splash_png))) { SetConfigProperty<string>("option_windowsuap_splash_png", value, ref m_option_windowsuap_splash_png); Throw_OnChange("option_windowsuap_splash_png"); } }
        }
        
        /// <summary>
        /// Splash background colour. Its field has the same default hex text as the logo
        /// background, but is built by its own new expression, so the two start out constructed
        /// separately.
        /// </summary>
        [DataMember]
        public Colour option_windowsuap_splash_background_colour
        {
            get { return (Colour)GetConfigProperty("option_windowsuap_splash_background_colour", m_option_windowsuap_splash_background_colour); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_splash_background_colour))) { SetConfigProperty<Colour>("option_windowsuap_splash_background_colour", value, ref m_option_windowsuap_splash_background_colour); Throw_OnChange("option_windowsuap_splash_background_colour"); } }
        }
        
        /// <summary>
        /// Bool option with default false. Each assignment on an unlocked, undeleted model first
        /// reads the current value through the getter, so it costs one config lookup before any
        /// write.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_interpolate_pixels
        {
            get { return (bool)GetConfigProperty("option_windowsuap_interpolate_pixels", m_option_windowsuap_interpolate_pixels); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_interpolate_pixels))) { SetConfigProperty<bool>("option_windowsuap_interpolate_pixels", value, ref m_option_windowsuap_interpolate_pixels); Throw_OnChange("option_windowsuap_interpolate_pixels"); } }
        }

        /// <summary>
        /// Cursor flag with default true. When a value is stored, Throw_OnChange is called only
        /// after SetConfigProperty returns, so handlers run after the write call.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_display_cursor
        {
            get { return (bool)GetConfigProperty("option_windowsuap_display_cursor", m_option_windowsuap_display_cursor); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_display_cursor))) { SetConfigProperty<bool>("option_windowsuap_display_cursor", value, ref m_option_windowsuap_display_cursor); Throw_OnChange("option_windowsuap_display_cursor"); } }
        }
        
        /// <summary>
        /// Start fullscreen flag. It is stored separately from the fullscreen switching flag, and
        /// nothing here keeps the two consistent.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_start_fullscreen
        {
            get { return (bool)GetConfigProperty("option_windowsuap_start_fullscreen", m_option_windowsuap_start_fullscreen); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_start_fullscreen))) { SetConfigProperty<bool>("option_windowsuap_start_fullscreen", value, ref m_option_windowsuap_start_fullscreen); Throw_OnChange("option_windowsuap_start_fullscreen"); } }
        }
        
        /// <summary>
        /// Default false. Because [DataMember] sits on the property, DataContractSerializer assigns
        /// loaded values through this setter, so they also pass the lock, deleted and equality
        /// checks.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_allow_fullscreen_switching
        {
            get { return (bool)GetConfigProperty("option_windowsuap_allow_fullscreen_switching", m_option_windowsuap_allow_fullscreen_switching); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_allow_fullscreen_switching))) { SetConfigProperty<bool>("option_windowsuap_allow_fullscreen_switching", value, ref m_option_windowsuap_allow_fullscreen_switching); Throw_OnChange("option_windowsuap_allow_fullscreen_switching"); } }
        }
        
        /// <summary>
        /// Synchronization flag with default true. Copy sets the field directly, so a false value
        /// copied in skips this setter's checks.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_use_synchronization
        {
            get { return (bool)GetConfigProperty("option_windowsuap_use_synchronization", m_option_windowsuap_use_synchronization); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_use_synchronization))) { SetConfigProperty<bool>("option_windowsuap_use_synchronization", value, ref m_option_windowsuap_use_synchronization); Throw_OnChange("option_windowsuap_use_synchronization"); } }
        }
        
        /// <summary>
        /// Int option with default 0, and any int is accepted. Since the comparison uses the
        /// getter's current value, assigning 0 when the lookup already yields 0 raises no event.
        /// </summary>
        [DataMember]
        public int option_windowsuap_scale
        {
            get { return (int)GetConfigProperty("option_windowsuap_scale", m_option_windowsuap_scale); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_scale))) { SetConfigProperty<int>("option_windowsuap_scale", value, ref m_option_windowsuap_scale); Throw_OnChange("option_windowsuap_scale"); } }
        }
        
        /// <summary>
        /// Texture page string. Text in any format is stored as given, because nothing in this
        /// class parses it.
        /// </summary>
        [DataMember]
        public string option_windowsuap_texture_page
        {
            get { return (string)GetConfigProperty("option_windowsuap_texture_page", m_option_windowsuap_texture_page); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_texture_page))) { SetConfigProperty<string>("option_windowsuap_texture_page", value, ref m_option_windowsuap_texture_page); Throw_OnChange("option_windowsuap_texture_page"); } }
        }
        
        /// <summary>
        /// Certificate path option. Here it is only text; this model neither opens nor checks the
        /// file it points to.
        /// </summary>
        [DataMember]
        public string option_windowsuap_certificate_location
        {
            get { return (string)GetConfigProperty("option_windowsuap_certificate_location", m_option_windowsuap_certificate_location); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_certificate_location))) { SetConfigProperty<string>("option_windowsuap_certificate_location", value, ref m_option_windowsuap_certificate_location); Throw_OnChange("option_windowsuap_certificate_location"); } }
        }
        
        /// <summary>
        /// Publisher name for the certificate. Finalise reads this property and, if it is null,
        /// assigns the initializer's text back through this setter.
        /// </summary>
        [DataMember]
        public string option_windowsuap_certificate_publishername
        {
            get { return (string)GetConfigProperty("option_windowsuap_certificate_publishername", m_option_windowsuap_certificate_publishername); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_certificate_publishername))) { SetConfigProperty<string>("option_windowsuap_certificate_publishername", value, ref m_option_windowsuap_certificate_publishername); Throw_OnChange("option_windowsuap_certificate_publishername"); } }
        }
        
        /// <summary>
        /// Int option with default 0, read with an unboxing cast. No enumeration or range limits
        /// the accepted values in this class.
        /// </summary>
        [DataMember]
        public int option_windowsuap_native_cpu
        {
            get { return (int)GetConfigProperty("option_windowsuap_native_cpu", m_option_windowsuap_native_cpu); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_native_cpu))) { SetConfigProperty<int>("option_windowsuap_native_cpu", value, ref m_option_windowsuap_native_cpu); Throw_OnChange("option_windowsuap_native_cpu"); } }
        }
        
        /// <summary>
        /// Capability flag with default false. Copy and OverwriteWithModel compare it with the
        /// source field by plain bool inequality.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_internet_capable
        {
            get { return (bool)GetConfigProperty("option_windowsuap_internet_capable", m_option_windowsuap_internet_capable); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_internet_capable))) { SetConfigProperty<bool>("option_windowsuap_internet_capable", value, ref m_option_windowsuap_internet_capable); Throw_OnChange("option_windowsuap_internet_capable"); } }
        }
        
        /// <summary>
        /// Capability flag with default false. A change raises exactly one event, keyed by this
        /// property's name.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_microphone_capable
        {
            get { return (bool)GetConfigProperty("option_windowsuap_microphone_capable", m_option_windowsuap_microphone_capable); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_microphone_capable))) { SetConfigProperty<bool>("option_windowsuap_microphone_capable", value, ref m_option_windowsuap_microphone_capable); Throw_OnChange("option_windowsuap_microphone_capable"); } }
        }
        
        /// <summary>
        /// Bool option with default false. The setter does nothing on a deleted model, so after
        /// deletion it reads back whatever it held before.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_iap_sandbox
        {
            get { return (bool)GetConfigProperty("option_windowsuap_iap_sandbox", m_option_windowsuap_iap_sandbox); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_iap_sandbox))) { SetConfigProperty<bool>("option_windowsuap_iap_sandbox", value, ref m_option_windowsuap_iap_sandbox); Throw_OnChange("option_windowsuap_iap_sandbox"); } }
        }
        
        /// <summary>
        /// Target platform version text. It is one of the three options that Finalise resets to its
        /// default when it reads back as null.
        /// </summary>
        [DataMember]
        public string option_windowsuap_target_platform_version
        {
            get { return (string)GetConfigProperty("option_windowsuap_target_platform_version", m_option_windowsuap_target_platform_version); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_target_platform_version))) { SetConfigProperty<string>("option_windowsuap_target_platform_version", value, ref m_option_windowsuap_target_platform_version); Throw_OnChange("option_windowsuap_target_platform_version"); } }
        }
        
        /// <summary>
        /// Minimum version text, stored separately from the target version. Nothing here checks it
        /// against the target version. Finalise checks this one first.
        /// </summary>
        [DataMember]
        public string option_windowsuap_target_platform_min_version
        {
            get { return (string)GetConfigProperty("option_windowsuap_target_platform_min_version", m_option_windowsuap_target_platform_min_version); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_target_platform_min_version))) { SetConfigProperty<string>("option_windowsuap_target_platform_min_version", value, ref m_option_windowsuap_target_platform_min_version); Throw_OnChange("option_windowsuap_target_platform_min_version"); } }
        }
        
        /// <summary>
        /// Bool option with default false. The three options after it are stored independently, so
        /// turning this off does not clear them.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_xbox_live
        {
            get { return (bool)GetConfigProperty("option_windowsuap_xbox_live", m_option_windowsuap_xbox_live); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_xbox_live))) { SetConfigProperty<bool>("option_windowsuap_xbox_live", value, ref m_option_windowsuap_xbox_live); Throw_OnChange("option_windowsuap_xbox_live"); } }
        }
        
        /// <summary>
        /// Bool option with default false. Like the rest, it is copied and overwritten field by
        /// field.
        /// </summary>
        [DataMember]
        public bool option_windowsuap_xbox_live_creators_program
        {
            get { return (bool)GetConfigProperty("option_windowsuap_xbox_live_creators_program", m_option_windowsuap_xbox_live_creators_program); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_xbox_live_creators_program))) { SetConfigProperty<bool>("option_windowsuap_xbox_live_creators_program", value, ref m_option_windowsuap_xbox_live_creators_program); Throw_OnChange("option_windowsuap_xbox_live_creators_program"); } }
        }
        
        /// <summary>
        /// Int option. The getter's unboxing cast needs a boxed int back, and the setter checks
        /// ComparePropertyValue before SetConfigProperty&lt;int&gt; stores the value.
        /// </summary>
        [DataMember]
        public int option_windowsuap_xbox_live_title_id
        {
            get { return (int)GetConfigProperty("option_windowsuap_xbox_live_title_id", m_option_windowsuap_xbox_live_title_id); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_xbox_live_title_id))) { SetConfigProperty<int>("option_windowsuap_xbox_live_title_id", value, ref m_option_windowsuap_xbox_live_title_id); Throw_OnChange("option_windowsuap_xbox_live_title_id"); } }
        }
        
        /// <summary>
        /// The last declared option and the last one handled by both copy methods. It is kept as
        /// free text, so a malformed identifier is accepted.
        /// </summary>
        [DataMember]
        public string option_windowsuap_xbox_live_scid
        {
            get { return (string)GetConfigProperty("option_windowsuap_xbox_live_scid", m_option_windowsuap_xbox_live_scid); }
            set { if ((!m_locked)&&(!m_deleted)&&(!ComparePropertyValue(value, option_windowsuap_xbox_live_scid))) { SetConfigProperty<string>("option_windowsuap_xbox_live_scid", value, ref m_option_windowsuap_xbox_live_scid); Throw_OnChange("option_windowsuap_xbox_live_scid"); } }
        }
        
        /// <summary>
        /// Clone all the variables from this model into a copy
        /// </summary>
        public new GMWindowsUAPOptions_Model Clone() { return (GMWindowsUAPOptions_Model)base.Clone(); }

        /// <summary>
        /// Copy the changes on the given model into this model
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool  _sendEvents = true) {
            // The base class copies its own state first, so any events base.Copy raises come
            // before the ones for this class's fields.
            base.Copy(_copyModel, _sendEvents);
            // A source of any other type fails the as-cast and gives null. In that case only the
            // base copy takes place, and no error is raised.
            GMWindowsUAPOptions_Model copyModel = _copyModel as GMWindowsUAPOptions_Model;
            if (copyModel != null) {
                // Each line compares the backing fields directly; if they differ, it assigns the
                // field and, when _sendEvents is true, raises Throw_OnChange for that key. This
                // bypasses GetConfigProperty, SetConfigProperty and the lock and deleted checks in
                // the setters. Example: with scale 0 here, scale 2 in the source and _sendEvents
                // false, the field becomes 2 and no event fires; with _sendEvents true, one
                // option_windowsuap_scale event fires.
                if (m_option_windowsuap_display_name != copyModel.m_option_windowsuap_display_name) { m_option_windowsuap_display_name = copyModel.m_option_windowsuap_display_name; if (_sendEvents) { Throw_OnChange("option_windowsuap_display_name"); } }
                if (m_option_windowsuap_package_name != copyModel.m_option_windowsuap_package_name) { m_option_windowsuap_package_name = copyModel.m_option_windowsuap_package_name; if (_sendEvents) { Throw_OnChange("option_windowsuap_package_name"); } }
                if (m_option_windowsuap_publisher_display_name != copyModel.m_option_windowsuap_publisher_display_name) { m_option_windowsuap_publisher_display_name = copyModel.m_option_windowsuap_publisher_display_name; if (_sendEvents) { Throw_OnChange("option_windowsuap_publisher_display_name"); } }
                if (m_option_windowsuap_package_display_name != copyModel.m_option_windowsuap_package_display_name) { m_option_windowsuap_package_display_name = copyModel.m_option_windowsuap_package_display_name; if (_sendEvents) { Throw_OnChange("option_windowsuap_package_display_name"); } }
                // For BuildVersion here, and the Colour fields below, != means whatever inequality
                // those types define. If they are classes without an overloaded operator, this is
                // a reference comparison, and the assignment makes both models share the source's
                // object.
                if (m_option_windowsuap_version != copyModel.m_option_windowsuap_version) { m_option_windowsuap_version = copyModel.m_option_windowsuap_version; if (_sendEvents) { Throw_OnChange("option_windowsuap_version"); } }
                if (m_option_windowsuap_orient_portrait != copyModel.m_option_windowsuap_orient_portrait) { m_option_windowsuap_orient_portrait = copyModel.m_option_windowsuap_orient_portrait; if (_sendEvents) { Throw_OnChange("option_windowsuap_orient_portrait"); } }
                if (m_option_windowsuap_orient_portrait_flipped != copyModel.m_option_windowsuap_orient_portrait_flipped) { m_option_windowsuap_orient_portrait_flipped = copyModel.m_option_windowsuap_orient_portrait_flipped; if (_sendEvents) { Throw_OnChange("option_windowsuap_orient_portrait_flipped"); } }
                if (m_option_windowsuap_orient_landscape != copyModel.m_option_windowsuap_orient_landscape) { m_option_windowsuap_orient_landscape = copyModel.m_option_windowsuap_orient_landscape; if (_sendEvents) { Throw_OnChange("option_windowsuap_orient_landscape"); } }
                if (m_option_windowsuap_orient_landscape_flipped != copyModel.m_option_windowsuap_orient_landscape_flipped) { m_option_windowsuap_orient_landscape_flipped = copyModel.m_option_windowsuap_orient_landscape_flipped; if (_sendEvents) { Throw_OnChange("option_windowsuap_orient_landscape_flipped"); } }
                if (m_option_windowsuap_small_logo != copyModel.m_option_windowsuap_small_logo) { m_option_windowsuap_small_logo = copyModel.m_option_windowsuap_small_logo; if (_sendEvents) { Throw_OnChange("option_windowsuap_small_logo"); } }
                if (m_option_windowsuap_smallish_logo != copyModel.m_option_windowsuap_smallish_logo) { m_option_windowsuap_smallish_logo = copyModel.m_option_windowsuap_smallish_logo; if (_sendEvents) { Throw_OnChange("option_windowsuap_smallish_logo"); } }
                if (m_option_windowsuap_store_logo != copyModel.m_option_windowsuap_store_logo) { m_option_windowsuap_store_logo = copyModel.m_option_windowsuap_store_logo; if (_sendEvents) { Throw_OnChange("option_windowsuap_store_logo"); } }
                if (m_option_windowsuap_logo != copyModel.m_option_windowsuap_logo) { m_option_windowsuap_logo = copyModel.m_option_windowsuap_logo; if (_sendEvents) { Throw_OnChange("option_windowsuap_logo"); } }
                if (m_option_windowsuap_logo_background_colour != copyModel.m_option_windowsuap_logo_background_colour) { m_option_windowsuap_logo_background_colour = copyModel.m_option_windowsuap_logo_background_colour; if (_sendEvents) { Throw_OnChange("option_windowsuap_logo_background_colour"); } }
                if (m_option_windowsuap_logo_foreground_text != copyModel.m_option_windowsuap_logo_foreground_text) { m_option_windowsuap_logo_foreground_text = copyModel.m_option_windowsuap_logo_foreground_text; if (_sendEvents) { Throw_OnChange("option_windowsuap_logo_foreground_text"); } }
                if (m_option_windowsuap_wide_logo != copyModel.m_option_windowsuap_wide_logo) { m_option_windowsuap_wide_logo = copyModel.m_option_windowsuap_wide_logo; if (_sendEvents) { Throw_OnChange("option_windowsuap_wide_logo"); } }
                if (m_option_windowsuap_large_logo != copyModel.m_option_windowsuap_large_logo) { m_option_windowsuap_large_logo = copyModel.m_option_windowsuap_large_logo; if (_sendEvents) { Throw_OnChange("option_windowsuap_large_logo"); } }
                if (m_option_windowsuap_splash_png != copyModel.m_option_windowsuap_splash_png) { m_option_windowsuap_splash_png = copyModel.m_option_windowsuap_splash_png; if (_sendEvents) { Throw_OnChange("option_windowsuap_splash_png"); } }
                if (m_option_windowsuap_splash_background_colour != copyModel.m_option_windowsuap_splash_background_colour) { m_option_windowsuap_splash_background_colour = copyModel.m_option_windowsuap_splash_background_colour; if (_sendEvents) { Throw_OnChange("option_windowsuap_splash_background_colour"); } }
                if (m_option_windowsuap_interpolate_pixels != copyModel.m_option_windowsuap_interpolate_pixels) { m_option_windowsuap_interpolate_pixels = copyModel.m_option_windowsuap_interpolate_pixels; if (_sendEvents) { Throw_OnChange("option_windowsuap_interpolate_pixels"); } }
                if (m_option_windowsuap_display_cursor != copyModel.m_option_windowsuap_display_cursor) { m_option_windowsuap_display_cursor = copyModel.m_option_windowsuap_display_cursor; if (_sendEvents) { Throw_OnChange("option_windowsuap_display_cursor"); } }
                if (m_option_windowsuap_start_fullscreen != copyModel.m_option_windowsuap_start_fullscreen) { m_option_windowsuap_start_fullscreen = copyModel.m_option_windowsuap_start_fullscreen; if (_sendEvents) { Throw_OnChange("option_windowsuap_start_fullscreen"); } }
                if (m_option_windowsuap_allow_fullscreen_switching != copyModel.m_option_windowsuap_allow_fullscreen_switching) { m_option_windowsuap_allow_fullscreen_switching = copyModel.m_option_windowsuap_allow_fullscreen_switching; if (_sendEvents) { Throw_OnChange("option_windowsuap_allow_fullscreen_switching"); } }
                if (m_option_windowsuap_use_synchronization != copyModel.m_option_windowsuap_use_synchronization) { m_option_windowsuap_use_synchronization = copyModel.m_option_windowsuap_use_synchronization; if (_sendEvents) { Throw_OnChange("option_windowsuap_use_synchronization"); } }
                if (m_option_windowsuap_scale != copyModel.m_option_windowsuap_scale) { m_option_windowsuap_scale = copyModel.m_option_windowsuap_scale; if (_sendEvents) { Throw_OnChange("option_windowsuap_scale"); } }
                if (m_option_windowsuap_texture_page != copyModel.m_option_windowsuap_texture_page) { m_option_windowsuap_texture_page = copyModel.m_option_windowsuap_texture_page; if (_sendEvents) { Throw_OnChange("option_windowsuap_texture_page"); } }
                if (m_option_windowsuap_certificate_location != copyModel.m_option_windowsuap_certificate_location) { m_option_windowsuap_certificate_location = copyModel.m_option_windowsuap_certificate_location; if (_sendEvents) { Throw_OnChange("option_windowsuap_certificate_location"); } }
                if (m_option_windowsuap_certificate_publishername != copyModel.m_option_windowsuap_certificate_publishername) { m_option_windowsuap_certificate_publishername = copyModel.m_option_windowsuap_certificate_publishername; if (_sendEvents) { Throw_OnChange("option_windowsuap_certificate_publishername"); } }
                if (m_option_windowsuap_native_cpu != copyModel.m_option_windowsuap_native_cpu) { m_option_windowsuap_native_cpu = copyModel.m_option_windowsuap_native_cpu; if (_sendEvents) { Throw_OnChange("option_windowsuap_native_cpu"); } }
                if (m_option_windowsuap_internet_capable != copyModel.m_option_windowsuap_internet_capable) { m_option_windowsuap_internet_capable = copyModel.m_option_windowsuap_internet_capable; if (_sendEvents) { Throw_OnChange("option_windowsuap_internet_capable"); } }
                if (m_option_windowsuap_microphone_capable != copyModel.m_option_windowsuap_microphone_capable) { m_option_windowsuap_microphone_capable = copyModel.m_option_windowsuap_microphone_capable; if (_sendEvents) { Throw_OnChange("option_windowsuap_microphone_capable"); } }
                if (m_option_windowsuap_iap_sandbox != copyModel.m_option_windowsuap_iap_sandbox) { m_option_windowsuap_iap_sandbox = copyModel.m_option_windowsuap_iap_sandbox; if (_sendEvents) { Throw_OnChange("option_windowsuap_iap_sandbox"); } }
                if (m_option_windowsuap_target_platform_version != copyModel.m_option_windowsuap_target_platform_version) { m_option_windowsuap_target_platform_version = copyModel.m_option_windowsuap_target_platform_version; if (_sendEvents) { Throw_OnChange("option_windowsuap_target_platform_version"); } }
                if (m_option_windowsuap_target_platform_min_version != copyModel.m_option_windowsuap_target_platform_min_version) { m_option_windowsuap_target_platform_min_version = copyModel.m_option_windowsuap_target_platform_min_version; if (_sendEvents) { Throw_OnChange("option_windowsuap_target_platform_min_version"); } }
                if (m_option_windowsuap_xbox_live != copyModel.m_option_windowsuap_xbox_live) { m_option_windowsuap_xbox_live = copyModel.m_option_windowsuap_xbox_live; if (_sendEvents) { Throw_OnChange("option_windowsuap_xbox_live"); } }
                if (m_option_windowsuap_xbox_live_creators_program != copyModel.m_option_windowsuap_xbox_live_creators_program) { m_option_windowsuap_xbox_live_creators_program = copyModel.m_option_windowsuap_xbox_live_creators_program; if (_sendEvents) { Throw_OnChange("option_windowsuap_xbox_live_creators_program"); } }
                if (m_option_windowsuap_xbox_live_title_id != copyModel.m_option_windowsuap_xbox_live_title_id) { m_option_windowsuap_xbox_live_title_id = copyModel.m_option_windowsuap_xbox_live_title_id; if (_sendEvents) { Throw_OnChange("option_windowsuap_xbox_live_title_id"); } }
                // Events fire one at a time in declaration order, each right after its own
                // assignment, so a handler for an earlier option sees later options still holding
                // their old values.
                if (m_option_windowsuap_xbox_live_scid != copyModel.m_option_windowsuap_xbox_live_scid) { m_option_windowsuap_xbox_live_scid = copyModel.m_option_windowsuap_xbox_live_scid; if (_sendEvents) { Throw_OnChange("option_windowsuap_xbox_live_scid"); } }
            }
        }

        /// <summary>
        /// Copy the changes on the given model into this model
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // The base state is overwritten first, using the same shared _changeList, before this
            // class's fields are handled.
            base.OverwriteWithModel(_copyModel, _changeList);
            // If the source is not this type, the cast yields null and only the base fields are
            // overwritten.
            GMWindowsUAPOptions_Model copyModel = _copyModel as GMWindowsUAPOptions_Model;
            if (copyModel != null) {
                // Same field-by-field comparison as Copy, but instead of raising an event, each
                // changed field appends a ModelPropertyChange naming this model and the option
                // key. Example: if only display name and scale differ, two entries are appended,
                // display name first. If nothing differs, this method adds nothing; a null
                // _changeList throws NullReferenceException only once a field differs.
                if (m_option_windowsuap_display_name != copyModel.m_option_windowsuap_display_name) { m_option_windowsuap_display_name = copyModel.m_option_windowsuap_display_name; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_display_name")); }
                if (m_option_windowsuap_package_name != copyModel.m_option_windowsuap_package_name) { m_option_windowsuap_package_name = copyModel.m_option_windowsuap_package_name; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_package_name")); }
                if (m_option_windowsuap_publisher_display_name != copyModel.m_option_windowsuap_publisher_display_name) { m_option_windowsuap_publisher_display_name = copyModel.m_option_windowsuap_publisher_display_name; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_publisher_display_name")); }
                if (m_option_windowsuap_package_display_name != copyModel.m_option_windowsuap_package_display_name) { m_option_windowsuap_package_display_name = copyModel.m_option_windowsuap_package_display_name; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_package_display_name")); }
                if (m_option_windowsuap_version != copyModel.m_option_windowsuap_version) { m_option_windowsuap_version = copyModel.m_option_windowsuap_version; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_version")); }
                if (m_option_windowsuap_orient_portrait != copyModel.m_option_windowsuap_orient_portrait) { m_option_windowsuap_orient_portrait = copyModel.m_option_windowsuap_orient_portrait; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_orient_portrait")); }
                if (m_option_windowsuap_orient_portrait_flipped != copyModel.m_option_windowsuap_orient_portrait_flipped) { m_option_windowsuap_orient_portrait_flipped = copyModel.m_option_windowsuap_orient_portrait_flipped; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_orient_portrait_flipped")); }
                if (m_option_windowsuap_orient_landscape != copyModel.m_option_windowsuap_orient_landscape) { m_option_windowsuap_orient_landscape = copyModel.m_option_windowsuap_orient_landscape; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_orient_landscape")); }
                if (m_option_windowsuap_orient_landscape_flipped != copyModel.m_option_windowsuap_orient_landscape_flipped) { m_option_windowsuap_orient_landscape_flipped = copyModel.m_option_windowsuap_orient_landscape_flipped; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_orient_landscape_flipped")); }
                if (m_option_windowsuap_small_logo != copyModel.m_option_windowsuap_small_logo) { m_option_windowsuap_small_logo = copyModel.m_option_windowsuap_small_logo; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_small_logo")); }
                if (m_option_windowsuap_smallish_logo != copyModel.m_option_windowsuap_smallish_logo) { m_option_windowsuap_smallish_logo = copyModel.m_option_windowsuap_smallish_logo; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_smallish_logo")); }
                if (m_option_windowsuap_store_logo != copyModel.m_option_windowsuap_store_logo) { m_option_windowsuap_store_logo = copyModel.m_option_windowsuap_store_logo; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_store_logo")); }
                if (m_option_windowsuap_logo != copyModel.m_option_windowsuap_logo) { m_option_windowsuap_logo = copyModel.m_option_windowsuap_logo; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_logo")); }
                if (m_option_windowsuap_logo_background_colour != copyModel.m_option_windowsuap_logo_background_colour) { m_option_windowsuap_logo_background_colour = copyModel.m_option_windowsuap_logo_background_colour; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_logo_background_colour")); }
                if (m_option_windowsuap_logo_foreground_text != copyModel.m_option_windowsuap_logo_foreground_text) { m_option_windowsuap_logo_foreground_text = copyModel.m_option_windowsuap_logo_foreground_text; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_logo_foreground_text")); }
                if (m_option_windowsuap_wide_logo != copyModel.m_option_windowsuap_wide_logo) { m_option_windowsuap_wide_logo = copyModel.m_option_windowsuap_wide_logo; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_wide_logo")); }
                if (m_option_windowsuap_large_logo != copyModel.m_option_windowsuap_large_logo) { m_option_windowsuap_large_logo = copyModel.m_option_windowsuap_large_logo; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_large_logo")); }
                if (m_option_windowsuap_splash_png != copyModel.m_option_windowsuap_splash_png) { m_option_windowsuap_splash_png = copyModel.m_option_windowsuap_splash_png; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_splash_png")); }
                if (m_option_windowsuap_splash_background_colour != copyModel.m_option_windowsuap_splash_background_colour) { m_option_windowsuap_splash_background_colour = copyModel.m_option_windowsuap_splash_background_colour; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_splash_background_colour")); }
                if (m_option_windowsuap_interpolate_pixels != copyModel.m_option_windowsuap_interpolate_pixels) { m_option_windowsuap_interpolate_pixels = copyModel.m_option_windowsuap_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_interpolate_pixels")); }
                if (m_option_windowsuap_display_cursor != copyModel.m_option_windowsuap_display_cursor) { m_option_windowsuap_display_cursor = copyModel.m_option_windowsuap_display_cursor; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_display_cursor")); }
                if (m_option_windowsuap_start_fullscreen != copyModel.m_option_windowsuap_start_fullscreen) { m_option_windowsuap_start_fullscreen = copyModel.m_option_windowsuap_start_fullscreen; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_start_fullscreen")); }
                if (m_option_windowsuap_allow_fullscreen_switching != copyModel.m_option_windowsuap_allow_fullscreen_switching) { m_option_windowsuap_allow_fullscreen_switching = copyModel.m_option_windowsuap_allow_fullscreen_switching; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_allow_fullscreen_switching")); }
                if (m_option_windowsuap_use_synchronization != copyModel.m_option_windowsuap_use_synchronization) { m_option_windowsuap_use_synchronization = copyModel.m_option_windowsuap_use_synchronization; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_use_synchronization")); }
                if (m_option_windowsuap_scale != copyModel.m_option_windowsuap_scale) { m_option_windowsuap_scale = copyModel.m_option_windowsuap_scale; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_scale")); }
                if (m_option_windowsuap_texture_page != copyModel.m_option_windowsuap_texture_page) { m_option_windowsuap_texture_page = copyModel.m_option_windowsuap_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_texture_page")); }
                if (m_option_windowsuap_certificate_location != copyModel.m_option_windowsuap_certificate_location) { m_option_windowsuap_certificate_location = copyModel.m_option_windowsuap_certificate_location; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_certificate_location")); }
                if (m_option_windowsuap_certificate_publishername != copyModel.m_option_windowsuap_certificate_publishername) { m_option_windowsuap_certificate_publishername = copyModel.m_option_windowsuap_certificate_publishername; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_certificate_publishername")); }
                if (m_option_windowsuap_native_cpu != copyModel.m_option_windowsuap_native_cpu) { m_option_windowsuap_native_cpu = copyModel.m_option_windowsuap_native_cpu; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_native_cpu")); }
                if (m_option_windowsuap_internet_capable != copyModel.m_option_windowsuap_internet_capable) { m_option_windowsuap_internet_capable = copyModel.m_option_windowsuap_internet_capable; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_internet_capable")); }
                if (m_option_windowsuap_microphone_capable != copyModel.m_option_windowsuap_microphone_capable) { m_option_windowsuap_microphone_capable = copyModel.m_option_windowsuap_microphone_capable; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_microphone_capable")); }
                if (m_option_windowsuap_iap_sandbox != copyModel.m_option_windowsuap_iap_sandbox) { m_option_windowsuap_iap_sandbox = copyModel.m_option_windowsuap_iap_sandbox; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_iap_sandbox")); }
                if (m_option_windowsuap_target_platform_version != copyModel.m_option_windowsuap_target_platform_version) { m_option_windowsuap_target_platform_version = copyModel.m_option_windowsuap_target_platform_version; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_target_platform_version")); }
                if (m_option_windowsuap_target_platform_min_version != copyModel.m_option_windowsuap_target_platform_min_version) { m_option_windowsuap_target_platform_min_version = copyModel.m_option_windowsuap_target_platform_min_version; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_target_platform_min_version")); }
                if (m_option_windowsuap_xbox_live != copyModel.m_option_windowsuap_xbox_live) { m_option_windowsuap_xbox_live = copyModel.m_option_windowsuap_xbox_live; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_xbox_live")); }
                if (m_option_windowsuap_xbox_live_creators_program != copyModel.m_option_windowsuap_xbox_live_creators_program) { m_option_windowsuap_xbox_live_creators_program = copyModel.m_option_windowsuap_xbox_live_creators_program; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_xbox_live_creators_program")); }
                if (m_option_windowsuap_xbox_live_title_id != copyModel.m_option_windowsuap_xbox_live_title_id) { m_option_windowsuap_xbox_live_title_id = copyModel.m_option_windowsuap_xbox_live_title_id; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_xbox_live_title_id")); }
                // This method raises no Throw_OnChange itself. The collected entries in
                // _changeList are the only record of what changed, and the caller decides what to
                // do with them.
                if (m_option_windowsuap_xbox_live_scid != copyModel.m_option_windowsuap_xbox_live_scid) { m_option_windowsuap_xbox_live_scid = copyModel.m_option_windowsuap_xbox_live_scid; _changeList.Add(new ModelPropertyChange(this, "option_windowsuap_xbox_live_scid")); }
            }
        }

        /// <summary>
        /// Returns a tree of all the child MVC models contained in this model
        /// </summary>
        /// <returns></returns>
        public override List<ModelBase> AllSubMVCModels() {
            // This class holds no child models of its own, so the result is exactly what the base
            // class reports.
            return base.AllSubMVCModels();
        }
        
        //
        // Inherited MVC concepts
        //
        /// <summary>
        /// Creates and returns this models controller
        /// </summary>
        protected override void CreateController() {m_controller = CreateAccess(typeof(GMWindowsUAPOptions_Controller));}

        /// <summary>
        /// Creates an returns this models view
        /// </summary>
        protected override void CreateView(){m_view = CreateAccess(typeof(GMWindowsUAPOptions_View));}
        
        /// <summary>
        /// The reference-cleanup hooks here only forward to the base class, since this class has no
        /// sub-model collections to clear.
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
        /// Config push and pop forward to the base class only, because the options here are plain
        /// fields rather than collections.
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
        /// Empty body: calls have no effect here, and the base implementation is not invoked.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }
        /// <summary>
        /// Empty body: no deltas are added for sub-models, and the base version is not called.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }
        public override void Finalise()
        {
            // Fills in defaults for three strings that may read back as null, for example after
            // loading data without that member, since DataContractSerializer does not run field
            // initializers when it creates the object. Reads go through the getter and writes
            // through the setter, so a locked or deleted model keeps the null, and an actual
            // repair raises a change event.
            if (option_windowsuap_target_platform_min_version == null) option_windowsuap_target_platform_min_version = @"10.0.15063.0";
            if (option_windowsuap_target_platform_version == null) option_windowsuap_target_platform_version = @"10.0.15063.0";
            if (option_windowsuap_certificate_publishername == null) option_windowsuap_certificate_publishername = @"CN=Sandbox";
            // The base Finalise runs only after the repairs, so it sees the filled-in values.
            base.Finalise();
        }
    }// GMWindowsUAPOptions_Model
}
