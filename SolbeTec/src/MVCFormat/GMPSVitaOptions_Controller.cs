/*
 * Exposes the PS Vita build options held in a GMPSVitaOptions_Model as editable properties. Each
 * getter reads straight from the model, and each setter writes to it only while the model's locked
 * flag is false. The Inspectable and Prefs attributes attach inspector and preference metadata to
 * each option property, pairing a dotted preference path with a display label and a preference
 * type. The companion view class reads the same model fields but has no setters, so edits go
 * through this controller. Both reach the model through the inherited m_pObject reference, which
 * must hold a GMPSVitaOptions_Model.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Registers the options class with the inspector; IsLocalised is false here, as it is on each
    /// property attribute below.
    /// </summary>
    [Inspectable("GMPSVitaOptions", null, 706, IsLocalised = false)]
    public class GMPSVitaOptions_Controller : GMOptionsBase_Controller
    {
        /// <summary>
        /// Casts the shared m_pObject with as, so it yields null when the object is not a
        /// GMPSVitaOptions_Model; every option accessor below would then throw
        /// NullReferenceException on its first member access.
        /// </summary>
        private GMPSVitaOptions_Model objectModel
        {
            get { return m_pObject as GMPSVitaOptions_Model; }
        }

        /// <summary>
        /// Reports the model type this controller is built for; it matches the type that
        /// objectModel casts to.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMPSVitaOptions_Model); } }

        /// <summary>
        /// Hides the base view property with new, returning the model's view narrowed to
        /// GMPSVitaOptions_View, or null if that view is of another type.
        /// </summary>
        public new GMPSVitaOptions_View view
        {
            get{ return m_pObject.view as GMPSVitaOptions_View;}
        }

        /// <summary>
        /// Returns a fixed base controller type that does not depend on the instance.
        /// </summary>
        public Type parentType
        {
            get { return typeof(GMOptionsBase_Controller);}
        }

        /// <summary>
        /// Returns this same instance typed as the base controller, not a separate parent object;
        /// virtual calls through it still reach overrides in this class, while members hidden with
        /// new resolve to the base versions.
        /// </summary>
        public new GMOptionsBase_Controller parent
        {
            get
            {
                return (GMOptionsBase_Controller)this;
            }
        }

        /// <summary>
        /// Every option follows this pattern: Inspectable supplies the inspector name and tooltip
        /// key, and Prefs supplies the dotted preference path, a display label, a second key, the
        /// preference type and an argument array whose content depends on that type. This
        /// text_string entry carries one extra argument, while the other text options pass an empty
        /// array.
        /// </summary>
        [Inspectable("option_psvita_version", "Inspector_Tooltip_option_psvita_version", 735, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, new object[]
        {
            4
        })]
        public BuildVersion option_psvita_version
        {
            get { return objectModel.option_psvita_version; }
            // Assignments made while the model is locked are dropped without any error, so the
            // setter gives the caller no sign of whether the value was stored; the same guard
            // repeats in every setter below.
            set { if (!objectModel.locked) objectModel.option_psvita_version = value; }
        }

        [Inspectable("option_psvita_package_id", "Inspector_Tooltip_option_psvita_package_id", 746, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.content_id", int.MaxValue, "Package Content ID", "ggs_content_id", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_package_id
        {
            get { return objectModel.option_psvita_package_id; }
            set { if (!objectModel.locked) objectModel.option_psvita_package_id = value; }
        }

        /// <summary>
        /// The passcode and package ID are plain strings that this setter stores as given when
        /// unlocked, with no format check.
        /// </summary>
        [Inspectable("option_psvita_passcode", "Inspector_Tooltip_option_psvita_passcode", 757, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.passcode", int.MaxValue, "Passcode", "ggs_passcode", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_passcode
        {
            get { return objectModel.option_psvita_passcode; }
            set { if (!objectModel.locked) objectModel.option_psvita_passcode = value; }
        }

        /// <summary>
        /// The three comms options leave the fourth Prefs argument empty, unlike the neighbouring
        /// product information entries, which pass a ggs_ key.
        /// </summary>
        [Inspectable("option_psvita_comms_id", "Inspector_Tooltip_option_psvita_comms_id", 768, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.comms_id", int.MaxValue, "SceNpCommunicationId", "", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_comms_id
        {
            get { return objectModel.option_psvita_comms_id; }
            set { if (!objectModel.locked) objectModel.option_psvita_comms_id = value; }
        }

        [Inspectable("option_psvita_comms_sig", "Inspector_Tooltip_option_psvita_comms_sig", 779, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.comms_sig", int.MaxValue, "SceCommunicationSignature", "", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_comms_sig
        {
            get { return objectModel.option_psvita_comms_sig; }
            set { if (!objectModel.locked) objectModel.option_psvita_comms_sig = value; }
        }

        [Inspectable("option_psvita_comms_pass", "Inspector_Tooltip_option_psvita_comms_pass", 790, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.comms_pass", int.MaxValue, "SceNpCommunicationPassphrase", "", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_comms_pass
        {
            get { return objectModel.option_psvita_comms_pass; }
            set { if (!objectModel.locked) objectModel.option_psvita_comms_pass = value; }
        }

        [Inspectable("option_psvita_company", "Inspector_Tooltip_option_psvita_company", 801, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.company", int.MaxValue, "Company", "ggs_company", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_company
        {
            get { return objectModel.option_psvita_company; }
            set { if (!objectModel.locked) objectModel.option_psvita_company = value; }
        }

        [Inspectable("option_psvita_product", "Inspector_Tooltip_option_psvita_product", 812, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.product", int.MaxValue, "Product", "ggs_product", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_product
        {
            get { return objectModel.option_psvita_product; }
            set { if (!objectModel.locked) objectModel.option_psvita_product = value; }
        }

        [Inspectable("option_psvita_copyright", "Inspector_Tooltip_option_psvita_copyright", 823, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.copyright", int.MaxValue, "Copyright", "ggs_copyright", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_copyright
        {
            get { return objectModel.option_psvita_copyright; }
            set { if (!objectModel.locked) objectModel.option_psvita_copyright = value; }
        }

        [Inspectable("option_psvita_description", "Inspector_Tooltip_option_psvita_description", 834, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Product Information.description", int.MaxValue, "Description", "ggs_description", ePrefType.text_string, new object[]
        {
            
        })]
        public string option_psvita_description
        {
            get { return objectModel.option_psvita_description; }
            set { if (!objectModel.locked) objectModel.option_psvita_description = value; }
        }

        /// <summary>
        /// Image options use ePrefType.image_path with an argument array of two integers followed
        /// by a relative path under sce_sys; the model itself stores only the path string set here.
        /// </summary>
        [Inspectable("option_psvita_splash_screen", "Inspector_Tooltip_option_psvita_splash_screen", 845, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Images.splash_screen", int.MaxValue, "Splash Screen (256 Colour Indexed)", "", ePrefType.image_path, new object[]
        {
            960,
            544,
            "sce_sys\\pic0.png"
        })]
        public string option_psvita_splash_screen
        {
            get { return objectModel.option_psvita_splash_screen; }
            set { if (!objectModel.locked) objectModel.option_psvita_splash_screen = value; }
        }

        [Inspectable("option_psvita_background", "Inspector_Tooltip_option_psvita_background", 856, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Images.background", int.MaxValue, "Background (256 Colour Indexed)", "", ePrefType.image_path, new object[]
        {
            840,
            512,
            "sce_sys\\livearea\\contents\\bg0.png"
        })]
        public string option_psvita_background
        {
            get { return objectModel.option_psvita_background; }
            set { if (!objectModel.locked) objectModel.option_psvita_background = value; }
        }

        [Inspectable("option_psvita_startup", "Inspector_Tooltip_option_psvita_startup", 867, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Images.startup", int.MaxValue, "Startup (256 Colour Indexed)", "", ePrefType.image_path, new object[]
        {
            290,
            164,
            "sce_sys\\livearea\\contents\\startup.png"
        })]
        public string option_psvita_startup
        {
            get { return objectModel.option_psvita_startup; }
            set { if (!objectModel.locked) objectModel.option_psvita_startup = value; }
        }        

        /// <summary>
        /// The boolean options pass empty argument arrays, and their values go to and from the
        /// model unchanged.
        /// </summary>
        [Inspectable("option_psvita_interpolate_pixels", "Inspector_Tooltip_option_psvita_interpolate_pixels", 878, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[]
        {
            
        })]
        public bool option_psvita_interpolate_pixels
        {
            get { return objectModel.option_psvita_interpolate_pixels; }
            set { if (!objectModel.locked) objectModel.option_psvita_interpolate_pixels = value; }
        }

        [Inspectable("option_psvita_display_cursor", "Inspector_Tooltip_option_psvita_display_cursor", 889, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Options.display_cursor", int.MaxValue, "Display Cursor when Touchpad Active", "ggs_display_cursor_when_touchpad_active", ePrefType.boolean, new object[]
        {
            
        })]
        public bool option_psvita_display_cursor
        {
            get { return objectModel.option_psvita_display_cursor; }
            set { if (!objectModel.locked) objectModel.option_psvita_display_cursor = value; }
        }

        /// <summary>
        /// Both touch options sit under the General.Options preference path, whereas the other
        /// booleans sit under Graphics.Options.
        /// </summary>
        [Inspectable("option_psvita_fronttouch", "Inspector_Tooltip_option_psvita_fronttouch", 900, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Options.enable_front_touch", int.MaxValue, "Enable Front Touch", "ggs_enable_front_touch", ePrefType.boolean, new object[]
        {

        })]
        public bool option_psvita_fronttouch
        {
            get { return objectModel.option_psvita_fronttouch; }
            set { if (!objectModel.locked) objectModel.option_psvita_fronttouch = value; }
        }

        [Inspectable("option_psvita_reartouch", "Inspector_Tooltip_option_psvita_reartouch", 911, IsLocalised = false)]
        [Prefs("game.Playstation Vita.General.Options.enable_rear_touch", int.MaxValue, "Enable Rear Touch", "ggs_enable_rear_touch", ePrefType.boolean, new object[]
        {

        })]
        public bool option_psvita_reartouch
        {
            get { return objectModel.option_psvita_reartouch; }
            set { if (!objectModel.locked) objectModel.option_psvita_reartouch = value; }
        }        

        /// <summary>
        /// The model keeps scaling as an int while the preference is a combobox_string that lists
        /// two string keys; this property does no conversion between the two and passes the int
        /// through unchanged.
        /// </summary>
        [Inspectable("option_psvita_scale", "Inspector_Tooltip_option_psvita_scale", 922, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.combobox_string, new object[]
        {
            "ggs_graphics_scale_keepaspectratio",
            "ggs_graphics_scale_fullscale"
        })]
        public int option_psvita_scale
        {
            get { return objectModel.option_psvita_scale; }
            set { if (!objectModel.locked) objectModel.option_psvita_scale = value; }
        }

        /// <summary>
        /// The texture page size is stored as the raw string, and the setter passes through any
        /// text, including text that is not one of the listed sizes such as "1024x1024".
        /// </summary>
        [Inspectable("option_psvita_texture_page", "Inspector_Tooltip_option_psvita_texture_page", 933, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.combobox_string, new object[]
        {
            "256x256",
            "512x512",
            "1024x1024",
            "2048x2048",
            "4096x4096",
            "8192x8192"
        })]
        public string option_psvita_texture_page
        {
            get { return objectModel.option_psvita_texture_page; }
            set { if (!objectModel.locked) objectModel.option_psvita_texture_page = value; }
        }

        /// <summary>
        /// The icon entry extends the image_path argument array beyond the usual three items with
        /// an empty string, false and the text "icon"; its integer pair is equal, unlike the pairs
        /// on the other images.
        /// </summary>
        [Inspectable("option_psvita_icon", "Inspector_Tooltip_option_psvita_icon", 944, IsLocalised = false)]
        [Prefs("game.Playstation Vita.Graphics.Images.icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, new object[]
        {
            128,
            128,
            "sce_sys\\icon0.png",
            "",
            false,
            "icon"
        })]
        public string option_psvita_icon
        {
            get { return objectModel.option_psvita_icon; }
            set { if (!objectModel.locked) objectModel.option_psvita_icon = value; }
        }        

        /// <summary>
        /// Hides the base Clone with a typed version; the cast throws InvalidCastException if
        /// base.Clone returns an object that is not a GMPSVitaOptions_Controller.
        /// </summary>
        public new GMPSVitaOptions_Controller Clone()
        {
            return (GMPSVitaOptions_Controller)base.Clone();
        }

        /// <summary>
        /// Hands the model to the base constructor; nothing else is set up here.
        /// </summary>
        public GMPSVitaOptions_Controller(GMPSVitaOptions_Model _model) : base(_model)
        {}
    }
}
