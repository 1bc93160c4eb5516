/*
 * Exposes the Xbox One options held in a GMXBoxOneOptions_Model as editable properties, each
 * tagged with a Prefs attribute that carries a dotted key, a label, a resource string, a
 * preference type and any extra arguments for that type. Every getter reads straight from the
 * model. Every setter writes only while the model's locked flag is false. The model is reached
 * through the inherited m_pObject field, cast afresh on each access, and the matching view is
 * taken from m_pObject's own view rather than stored here.
 */
using System;

using System.ComponentModel;

using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.MVCFormat
{
  /// <summary>
  /// Holds no state of its own: all values live in the model, so two controllers over the same
  /// model see each other's writes at once.
  /// </summary>
  public class GMXBoxOneOptions_Controller : GMOptionsBase_Controller
  {
    /// <summary>
    /// Casts with as, so if m_pObject holds anything other than a GMXBoxOneOptions_Model this
    /// yields null, and every option property below then throws NullReferenceException.
    /// </summary>
    private GMXBoxOneOptions_Model objectModel { get { return m_pObject as GMXBoxOneOptions_Model; } }

        /// <summary>
        /// Reports the model type this controller works over, the same type objectModel casts to.
        /// </summary>
        internal override System.Type ModelType
        {
            get { return typeof(GMXBoxOneOptions_Model); }
        }

        /// <summary>
        /// Return the type of view that this controller uses
        /// </summary>
        public GMXBoxOneOptions_View view
        {
          get
          {
            // The as cast returns null rather than throwing when the model's view is some other
            // view type, so callers must check before use.
            return m_pObject.view as GMXBoxOneOptions_View;
          }
        }

        /// <summary>
        /// Always the base controller type, whatever the runtime type of this instance.
        /// </summary>
        public Type parentType
        {
            get
            {
                return typeof(GMOptionsBase_Controller);
            }
        }

        /// <summary>
        /// Get the parent controller of this controller, which is this controller itself.
        /// </summary>
        public GMOptionsBase_Controller parent
        {
            get
            {
                // Returns the same instance typed as the base controller, so callers get
                // base-class access without a cast.
                return this;
            }
        }
    

    /// <summary>
    /// Each text preference here follows one pattern. The getter returns the model value unchanged.
    /// The setter checks locked first and, if it is set, drops the value without an exception or
    /// any signal, so a caller cannot tell from the setter that nothing changed.
    /// </summary>
    [Prefs("game.XBox One.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string)]
    public string option_xbone_display_name
    {
        get { return objectModel.option_xbone_display_name; }
        // The locked test runs on every write, so locking the model after the controller is built
        // still blocks later edits.
        set { if (!objectModel.locked) objectModel.option_xbone_display_name = value; }
    }

    [Prefs("game.XBox One.General.Product Information.description", int.MaxValue, "Description", "ggs_description", ePrefType.text_string)]
    public string option_xbone_description
    {
        get { return objectModel.option_xbone_description; }
        set { if (!objectModel.locked) objectModel.option_xbone_description = value; }
    }

    [Prefs("game.XBox One.General.Product Information.publisher", int.MaxValue, "Publisher", "ggs_publisher", ePrefType.text_string)]
    public string option_xbone_publisher
    {
        get { return objectModel.option_xbone_publisher; }
        set { if (!objectModel.locked) objectModel.option_xbone_publisher = value; }
    }

    [Prefs("game.XBox One.General.Product Information.publisher_display_name", int.MaxValue, "Publisher Display Name", "ggs_publisher_display_name", ePrefType.text_string)]
    public string option_xbone_publisher_display_name
    {
        get { return objectModel.option_xbone_publisher_display_name; }
        set { if (!objectModel.locked) objectModel.option_xbone_publisher_display_name = value; }
    }

    /// <summary>
    /// Unlike the neighbouring text preferences, this attribute passes one more trailing argument,
    /// and the property type is BuildVersion rather than string, so the value handed to the model
    /// is the BuildVersion itself.
    /// </summary>
    [Prefs("game.XBox One.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, 4)]
    public BuildVersion option_xbone_version
    {
        get { return objectModel.option_xbone_version; }
        set { if (!objectModel.locked) objectModel.option_xbone_version = value; }
    }

    [Prefs("game.XBox One.General.Product Information.product_id", int.MaxValue, "Product Id", "ggs_product_id", ePrefType.text_string)]
    public string option_xbone_product_id
    {
        get { return objectModel.option_xbone_product_id; }
        set { if (!objectModel.locked) objectModel.option_xbone_product_id = value; }
    }

    [Prefs("game.XBox One.General.Product Information.title_id", int.MaxValue, "Title Id", "ggs_title_id", ePrefType.text_string)]
    public string option_xbone_title_id
    {
        get { return objectModel.option_xbone_title_id; }
        set { if (!objectModel.locked) objectModel.option_xbone_title_id = value; }
    }

    [Prefs("game.XBox One.General.Product Information.service_config_id", int.MaxValue, "Service Configuration Id", "ggs_service_configuration_id", ePrefType.text_string)]
    public string option_xbone_service_config_id
    {
        get { return objectModel.option_xbone_service_config_id; }
        set { if (!objectModel.locked) objectModel.option_xbone_service_config_id = value; }
    }

    /// <summary>
    /// The three requirement flags use the boolean preference type. A write to a locked model
    /// leaves the previous true or false value in place.
    /// </summary>
    [Prefs("game.XBox One.General.Requirements.require_xbox_live", int.MaxValue, "Require Xbox Live", "ggs_require_xbox_live", ePrefType.boolean)]
    public Boolean option_xbone_require_xbox_live
    {
        get { return objectModel.option_xbone_require_xbox_live; }
        set { if (!objectModel.locked) objectModel.option_xbone_require_xbox_live = value; }
    }

    [Prefs("game.XBox One.General.Requirements.require_gamechat", int.MaxValue, "Require Game Chat", "ggs_require_game_chat", ePrefType.boolean)]
    public Boolean option_xbone_require_game_chat
    {
        get { return objectModel.option_xbone_require_game_chat; }
        set { if (!objectModel.locked) objectModel.option_xbone_require_game_chat = value; }
    }

    [Prefs("game.XBox One.General.Requirements.require_audio_recording", int.MaxValue, "Require Audio Recording", "ggs_require_audio_recording", ePrefType.boolean)]
    public Boolean option_xbone_require_audio_recording
    {
        get { return objectModel.option_xbone_require_audio_recording; }
        set { if (!objectModel.locked) objectModel.option_xbone_require_audio_recording = value; }
    }

    /// <summary>
    /// Stored as a plain string. The setter does not check that the file exists or that the path is
    /// well formed.
    /// </summary>
    [Prefs("game.XBox One.General.Config Files.service_config_manifest", int.MaxValue, "Service Config Manifest", "ggs_service_config_manifest", ePrefType.text_filename)]
    public String option_xbone_service_config_manifest
    {
        get { return objectModel.option_xbone_service_config_manifest; }
        set { if (!objectModel.locked) objectModel.option_xbone_service_config_manifest = value; }
    }

    [Prefs("game.XBox One.General.Config Files.network_config_manifest", int.MaxValue, "Network Config Manifest", "ggs_network_config_manifest", ePrefType.text_filename)]
    public String option_xbone_network_config_manifest
    {
        get { return objectModel.option_xbone_network_config_manifest; }
        set { if (!objectModel.locked) objectModel.option_xbone_network_config_manifest = value; }
    }

    /// <summary>
    /// Image paths carry extra numeric and file-name arguments in the attribute. The property
    /// itself only stores the string it is given, with no check against those arguments.
    /// </summary>
    [Prefs("game.XBox One.Images.Splash Screen.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, 1920, 1080, "SplashScreen.png")]
    public String option_xbone_splash_screen
    {
        get { return objectModel.option_xbone_splash_screen; }
        set { if (!objectModel.locked) objectModel.option_xbone_splash_screen = value; }
    }

    /// <summary>
    /// Colour values pass to the model as given, under the same lock rule as every other option.
    /// </summary>
    [Prefs("game.XBox One.Images.Splash Screen.splash_screen_colour", int.MaxValue, "Splash Screen Colour", "ggs_splash_background_colour", ePrefType.colour)]
    public Colour option_xbone_splash_screen_colour
    {
        get { return objectModel.option_xbone_splash_screen_colour; }
        set { if (!objectModel.locked) objectModel.option_xbone_splash_screen_colour = value; }
    }

    /// <summary>
    /// The four logo preferences share the same trailing attribute arguments ("", false, "icon")
    /// and differ only in key, label, numbers and file name.
    /// </summary>
    [Prefs("game.XBox One.Images.Logos.store", int.MaxValue, "Store Logo", "ggs_store_logo", ePrefType.image_path, 56, 56, "logos\\StoreLogo.png", "", false, "icon")]
    public String option_xbone_logo_store
    {
        get { return objectModel.option_xbone_logo_store; }
        set { if (!objectModel.locked) objectModel.option_xbone_logo_store = value; }
    }

    [Prefs("game.XBox One.Images.Logos.small", int.MaxValue, "Small Logo", "ggs_small_logo", ePrefType.image_path, 100, 100, "logos\\SmallLogo.png", "", false, "icon")]
    public String option_xbone_logo_small
    {
        get { return objectModel.option_xbone_logo_small; }
        set { if (!objectModel.locked) objectModel.option_xbone_logo_small = value; }
    }

    [Prefs("game.XBox One.Images.Logos.large", int.MaxValue, "Large Logo", "ggs_large_logo", ePrefType.image_path, 208, 208, "logos\\Logo.png", "", false, "icon")]
    public String option_xbone_logo_large
    {
        get { return objectModel.option_xbone_logo_large; }
        set { if (!objectModel.locked) objectModel.option_xbone_logo_large = value; }
    }

    [Prefs("game.XBox One.Images.Logos.wide", int.MaxValue, "Icon", "ggs_wide_logo", ePrefType.image_path, 480, 480, "logos\\WideLogo.png", "", false, "icon")]
    public String option_xbone_logo_wide
    {
        get { return objectModel.option_xbone_logo_wide; }
        set { if (!objectModel.locked) objectModel.option_xbone_logo_wide = value; }
    }

    [Prefs("game.XBox One.Images.Logos.logo_background_colour", int.MaxValue, "Logo Background Colour", "ggs_logo_background_colour", ePrefType.colour)]
    public Colour option_xbone_logo_background_colour
    {
        get { return objectModel.option_xbone_logo_background_colour; }
        set { if (!objectModel.locked) objectModel.option_xbone_logo_background_colour = value; }
    }

    /// <summary>
    /// Declared as Enum with two resource strings in the attribute, but the value stored is a raw
    /// Int32. The setter accepts any integer, not just a count of choices.
    /// </summary>
    [Prefs("game.XBox One.Images.Logos.foreground_text", int.MaxValue, "Foreground Text Colour", "ggs_logo_foreground_colour", ePrefType.Enum, "ggs_light", "ggs_dark")]
    public Int32 option_xbone_foreground_text
    {
        get { return objectModel.option_xbone_foreground_text; }
        set { if (!objectModel.locked) objectModel.option_xbone_foreground_text = value; }
    }

    [Prefs("game.XBox One.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colour between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
    public Boolean option_xbone_interpolate_pixels
    {
        get { return objectModel.option_xbone_interpolate_pixels; }
        set { if (!objectModel.locked) objectModel.option_xbone_interpolate_pixels = value; }
    }

    /// <summary>
    /// Scaling follows the same Enum pattern: two resource strings in the attribute and an
    /// unchecked Int32 in the model.
    /// </summary>
    [Prefs("game.XBox One.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale")]
    public Int32 option_xbone_scale
    {
        get { return objectModel.option_xbone_scale; }
        set { if (!objectModel.locked) objectModel.option_xbone_scale = value; }
    }

    /// <summary>
    /// The attribute lists the selectable sizes as strings after a platform string. The property
    /// stores whatever string it is given, so a value outside that list is not rejected here.
    /// </summary>
    [Prefs("game.XBox One.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, "xboxone", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192", "16384x16384")]
    public String option_xbone_texture_page
    {
        get { return objectModel.option_xbone_texture_page; }
        set { if (!objectModel.locked) objectModel.option_xbone_texture_page = value; }
    }

    /// <summary>
    /// The ratings and languages files are plain filename strings, with no parsing or existence
    /// check in this class.
    /// </summary>
    [Prefs("game.XBox One.Ratings.xml", int.MaxValue, "Ratings XML", "ggs_ratings_xml", ePrefType.text_filename)]
    public String option_xbone_ratings
    {
        get { return objectModel.option_xbone_ratings; }
        set { if (!objectModel.locked) objectModel.option_xbone_ratings = value; }
    }

    [Prefs("game.XBox One.Languages.xml", int.MaxValue, "Languages XML", "ggs_languages_xml", ePrefType.text_filename)]
    public String option_xbone_languages
    {
        get { return objectModel.option_xbone_languages; }
        set { if (!objectModel.locked) objectModel.option_xbone_languages = value; }
    }


    
    /// <summary>
    /// Hands the model to the base constructor. objectModel and view depend on the base keeping it
    /// in m_pObject as a GMXBoxOneOptions_Model.
    /// </summary>
    public GMXBoxOneOptions_Controller( GMXBoxOneOptions_Model _model ) : base( _model )
    {
    }

    /// <summary>
    /// Hides the base Clone with a typed result. The as cast returns null if the base produces a
    /// clone of another type.
    /// </summary>
    public new GMXBoxOneOptions_Controller Clone( )
    {
      return base.Clone() as GMXBoxOneOptions_Controller;
    }
  }
}
