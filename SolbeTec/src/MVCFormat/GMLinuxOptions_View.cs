/*
 * Wraps a Linux build-options model in two objects. The first is a controller whose properties
 * read and write the model, and their attributes register each option with an inspector and a
 * preferences page. The second is a view whose matching properties only read the model. Both reach
 * the model through the inherited m_pObject member and cast it on every access, so neither keeps
 * its own copy of any value. Controller writes are dropped silently whenever the model's locked
 * flag is set. Each wrapper also redeclares Clone so that it returns its own type.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using SolbeTec;
using SolbeTec.MVCFormat;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;
using SolbeTec.Core;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
    #region Controller
    /// <summary>
    /// Registers the controller class with the inspector under the name GMLinuxOptions, and each
    /// option property below carries its own Inspectable attribute with a matching tooltip key. An
    /// option added here also needs a matching read-only getter in GMLinuxOptions_View below to
    /// keep the two wrappers in step.
    /// </summary>
    [Inspectable("GMLinuxOptions", null, 708, IsLocalised = false)]
    public class GMLinuxOptions_Controller : GMOptionsBase_Controller
    {
        /// <summary>
        /// Re-casts m_pObject with as on every access, so it yields null rather than throwing when
        /// the wrapped object is some other type. The option accessors then fail with a
        /// NullReferenceException on first use.
        /// </summary>
        private GMLinuxOptions_Model objectModel { get { return m_pObject as GMLinuxOptions_Model; } }
        /// <summary>
        /// Reports the concrete model type this controller expects, the same type objectModel casts
        /// to.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMLinuxOptions_Model); } }
        /// <summary>
        /// Hides the base view member with a typed one. The as cast yields null if the wrapped
        /// object's view is not a GMLinuxOptions_View.
        /// </summary>
        public new GMLinuxOptions_View view { get { return m_pObject.view as GMLinuxOptions_View; } }
        /// <summary>
        /// parentType names the base controller class, while parent returns this same instance
        /// typed as that base and hides any inherited parent member, so callers get a base-typed
        /// reference to this object, not a separate one.
        /// </summary>
        public Type parentType { get { return typeof(GMOptionsBase_Controller); } }
        public new GMOptionsBase_Controller parent { get { return this; } }

        /// <summary>
        /// Every option below follows one pattern: the getter reads straight from the model, and
        /// the setter writes only while objectModel.locked is false, otherwise the assignment is
        /// discarded with no error. The Prefs attribute gives a dotted preference key, a display
        /// label, a resource key and a preference type, followed by an array of type-specific
        /// arguments, which is empty here.
        /// </summary>
        [Inspectable("option_linux_display_name", "Inspector_Tooltip_option_linux_display_name", 737, IsLocalised = false)]
		[Prefs("game.Linux.General.Product Information.display_name", int.MaxValue, "Display Name", "ggs_displayname", ePrefType.text_string, new object[] { })]
        public string option_linux_display_name { get { return objectModel.option_linux_display_name; } set { if (!objectModel.locked) { objectModel.option_linux_display_name = value; } } }
        /// <summary>
        /// Unlike the plain string options, this one holds a BuildVersion and passes the single
        /// argument 3 to its preference entry.
        /// </summary>
        [Inspectable("option_linux_version", "Inspector_Tooltip_option_linux_version", 748, IsLocalised = false)]
		[Prefs("game.Linux.General.Product Information.version", int.MaxValue, "Version", "ggs_version", ePrefType.text_string, new object[] { 3 })]
        public BuildVersion option_linux_version { get { return objectModel.option_linux_version; } set { if (!objectModel.locked) { objectModel.option_linux_version = value; } } }
        [Inspectable("option_linux_maintainer_email", "Inspector_Tooltip_option_linux_maintainer_email", 759, IsLocalised = false)]
		[Prefs("game.Linux.General.Product Information.maintainer_email", int.MaxValue, "Maintainer Email", "ggs_maintainer_email", ePrefType.text_email, new object[] { })]
		public string option_linux_maintainer_email { get { return objectModel.option_linux_maintainer_email; } set { if (!objectModel.locked) { objectModel.option_linux_maintainer_email = value; } } }
        [Inspectable("option_linux_homepage", "Inspector_Tooltip_option_linux_homepage", 770, IsLocalised = false)]
		[Prefs("game.Linux.General.Product Information.homepage", int.MaxValue, "Homepage", "ggs_homepage", ePrefType.text_string, new object[] { })]
		public string option_linux_homepage { get { return objectModel.option_linux_homepage; } set { if (!objectModel.locked) { objectModel.option_linux_homepage = value; } } }
        [Inspectable("option_linux_short_desc", "Inspector_Tooltip_option_linux_short_desc", 781, IsLocalised = false)]
		[Prefs("game.Linux.General.Product Information.short_description", int.MaxValue, "Short Description", "ggs_short_description", ePrefType.text_string, new object[] { })]
		public string option_linux_short_desc { get { return objectModel.option_linux_short_desc; } set { if (!objectModel.locked) { objectModel.option_linux_short_desc = value; } } }
        [Inspectable("option_linux_long_desc", "Inspector_Tooltip_option_linux_long_desc", 792, IsLocalised = false)]
		[Prefs("game.Linux.General.Product Information.long_description", int.MaxValue, "Long Description", "ggs_long_description", ePrefType.text_multiline, new object[] { })]
		public string option_linux_long_desc { get { return objectModel.option_linux_long_desc; } set { if (!objectModel.locked) { objectModel.option_linux_long_desc = value; } } }
        /// <summary>
        /// Image-path preferences pass extra arguments: here two -1 values and a default relative
        /// path, while the icon below passes 64, 64, a default path, the format name png, false and
        /// a further name.
        /// </summary>
        [Inspectable("option_linux_splash_screen", "Inspector_Tooltip_option_linux_splash_screen", 803, IsLocalised = false)]
		[Prefs("game.Linux.Images.splash_screen", int.MaxValue, "Splash Screen", "ggs_splash_screen", ePrefType.image_path, new object[] { -1, -1, "splash\\splash.png" })]
		public string option_linux_splash_screen { get { return objectModel.option_linux_splash_screen; } set { if (!objectModel.locked) { objectModel.option_linux_splash_screen = value; } } }
        [Inspectable("option_linux_display_splash", "Inspector_Tooltip_option_linux_display_splash", 814, IsLocalised = false)]
		[Prefs("game.Linux.Images.display_splash", int.MaxValue, "Use Splash Screen", "ggs_use_splash_screen", ePrefType.boolean, new object[] { })]
		public bool option_linux_display_splash { get { return objectModel.option_linux_display_splash; } set { if (!objectModel.locked) { objectModel.option_linux_display_splash = value; } } }
        [Inspectable("option_linux_icon", "Inspector_Tooltip_option_linux_icon", 825, IsLocalised = false)]
		[Prefs("game.Linux.Images.game_icon", int.MaxValue, "Icon", "ggs_icon", ePrefType.image_path, new object[] { 64, 64, "icons\\64.png", "png", false, "icon" })]
		public string option_linux_icon { get { return objectModel.option_linux_icon; } set { if (!objectModel.locked) { objectModel.option_linux_icon = value; } } }
        [Inspectable("option_linux_start_fullscreen", "Inspector_Tooltip_option_linux_start_fullscreen", 836, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.start_fullscreen", int.MaxValue, "Start Fullscreen", "ggs_start_fullscreen", ePrefType.boolean, new object[] { })]
		public bool option_linux_start_fullscreen { get { return objectModel.option_linux_start_fullscreen; } set { if (!objectModel.locked) { objectModel.option_linux_start_fullscreen = value; } } }
        [Inspectable("option_linux_allow_fullscreen", "Inspector_Tooltip_option_linux_allow_fullscreen", 847, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.allow_fullscreen", int.MaxValue, "Allow Fullscreen Switching", "ggs_allow_fullscreen", ePrefType.boolean, new object[] { })]
		public bool option_linux_allow_fullscreen { get { return objectModel.option_linux_allow_fullscreen; } set { if (!objectModel.locked) { objectModel.option_linux_allow_fullscreen = value; } } }
        [Inspectable("option_linux_interpolate_pixels", "Inspector_Tooltip_option_linux_interpolate_pixels", 858, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.interpolate_pixels", int.MaxValue, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean, new object[] { })]
		public bool option_linux_interpolate_pixels { get { return objectModel.option_linux_interpolate_pixels; } set { if (!objectModel.locked) { objectModel.option_linux_interpolate_pixels = value; } } }
        [Inspectable("option_linux_display_cursor", "Inspector_Tooltip_option_linux_display_cursor", 869, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.display_cursor", int.MaxValue, "Display cursor", "ggs_display_cursor", ePrefType.boolean, new object[] { })]
		public bool option_linux_display_cursor { get { return objectModel.option_linux_display_cursor; } set { if (!objectModel.locked) { objectModel.option_linux_display_cursor = value; } } }
        [Inspectable("option_linux_sync", "Inspector_Tooltip_option_linux_sync", 880, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.vsync", int.MaxValue, "Use synchronization to avoid tearing", "ggs_vsync", ePrefType.boolean, new object[] { })]
		public bool option_linux_sync { get { return objectModel.option_linux_sync; } set { if (!objectModel.locked) { objectModel.option_linux_sync = value; } } }
        [Inspectable("option_linux_resize_window", "Inspector_Tooltip_option_linux_resize_window", 891, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.resize_window", int.MaxValue, "Allow player to resize window", "ggs_player_resize_window", ePrefType.boolean, new object[] { })]
		public bool option_linux_resize_window { get { return objectModel.option_linux_resize_window; } set { if (!objectModel.locked) { objectModel.option_linux_resize_window = value; } } }
        /// <summary>
        /// Stored as an int although its preference type is Enum; the two resource keys in the
        /// argument array name the choices, keep aspect ratio and full scale.
        /// </summary>
        [Inspectable("option_linux_scale", "Inspector_Tooltip_option_linux_scale", 902, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.scale", int.MaxValue, "Scaling", "ggs_scaling", ePrefType.Enum, new object[] { "ggs_graphics_scale_keepaspectratio", "ggs_graphics_scale_fullscale" })]
		public int option_linux_scale { get { return objectModel.option_linux_scale; } set { if (!objectModel.locked) { objectModel.option_linux_scale = value; } } }
        /// <summary>
        /// Kept as a string; the argument array starts with a platform tag and then lists six
        /// square sizes, each double the last, from 256x256 to 8192x8192.
        /// </summary>
        [Inspectable("option_linux_texture_page", "Inspector_Tooltip_option_linux_texture_page", 913, IsLocalised = false)]
		[Prefs("game.Linux.Graphics.Options.texture_page", int.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget, new object[] { "linux", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192" })]
		public string option_linux_texture_page { get { return objectModel.option_linux_texture_page; } set { if (!objectModel.locked) { objectModel.option_linux_texture_page = value; } } }
        [Inspectable("option_linux_enable_steam", "Inspector_Tooltip_option_linux_enable_steam", 924, IsLocalised = false)]
		[Prefs("game.Linux.General.enable", int.MaxValue, "Enable Steam", "ggs_enable_steam", ePrefType.boolean, new object[] { })]
		public bool option_linux_enable_steam { get { return objectModel.option_linux_enable_steam; } set { if (!objectModel.locked) { objectModel.option_linux_enable_steam = value; } } }
        [Inspectable("option_linux_disable_sandbox", "Inspector_Tooltip_option_linux_disable_sandbox", 935, IsLocalised = false)]
		[Prefs("game.Linux.General.disable_sandbox", int.MaxValue, "Disable file sandboxing", "ggs_disable_sandbox", ePrefType.boolean, new object[] { })]
		public bool option_linux_disable_sandbox { get { return objectModel.option_linux_disable_sandbox; } set { if (!objectModel.locked) { objectModel.option_linux_disable_sandbox = value; } } }

        /// <summary>
        /// Hands the model to the base constructor; every accessor afterwards depends on m_pObject
        /// holding a GMLinuxOptions_Model.
        /// </summary>
        public GMLinuxOptions_Controller(GMLinuxOptions_Model _model) : base(_model)
        {
        }
		
		/// <summary>
		/// Hides the base Clone so that callers get a typed controller without casting it
		/// themselves.
		/// </summary>
		new public GMLinuxOptions_Controller Clone()
        {
            // The direct cast throws InvalidCastException if the base clone is not a
            // GMLinuxOptions_Controller, rather than returning null as an as cast would.
            return (GMLinuxOptions_Controller)base.Clone();
        }
		
    }
    #endregion

    #region View
    /// <summary>
    /// Read-only mirror of the controller, with one getter per option reading the same model fields
    /// and no lock check, because nothing can be written through it.
    /// </summary>
    public class GMLinuxOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// Same per-access cast as the controller's objectModel; a null result surfaces as a
        /// NullReferenceException in any getter below.
        /// </summary>
        private GMLinuxOptions_Model objectModel { get { return m_pObject as GMLinuxOptions_Model; } }
        internal override Type ModelType { get { return typeof(GMLinuxOptions_Model); } }
        /// <summary>
        /// As in the controller, parent is this instance typed as the base view, and parentType
        /// names that base class.
        /// </summary>
        public Type parentType { get { return typeof(GMOptionsBase_View); } }
        public new GMOptionsBase_View parent { get { return this; } }

        /// <summary>
        /// Each getter returns the model's value at the moment of the call, so a view sharing a
        /// model with a controller shows that controller's writes without any refresh step.
        /// </summary>
        public string option_linux_display_name { get { return objectModel.option_linux_display_name; } }
        public BuildVersion option_linux_version { get { return objectModel.option_linux_version; } }
        public string option_linux_maintainer_email { get { return objectModel.option_linux_maintainer_email; } }
        public string option_linux_homepage { get { return objectModel.option_linux_homepage; } }
        public string option_linux_short_desc { get { return objectModel.option_linux_short_desc; } }
        public string option_linux_long_desc { get { return objectModel.option_linux_long_desc; } }
        public string option_linux_splash_screen { get { return objectModel.option_linux_splash_screen; } }
        public bool option_linux_display_splash { get { return objectModel.option_linux_display_splash; } }
        public string option_linux_icon { get { return objectModel.option_linux_icon; } }
        public bool option_linux_start_fullscreen { get { return objectModel.option_linux_start_fullscreen; } }
        public bool option_linux_allow_fullscreen { get { return objectModel.option_linux_allow_fullscreen; } }
        public bool option_linux_interpolate_pixels { get { return objectModel.option_linux_interpolate_pixels; } }
        public bool option_linux_display_cursor { get { return objectModel.option_linux_display_cursor; } }
        public bool option_linux_sync { get { return objectModel.option_linux_sync; } }
        public bool option_linux_resize_window { get { return objectModel.option_linux_resize_window; } }
        /// <summary>
        /// Returns the raw int scale choice, the same value the controller's option_linux_scale
        /// stores.
        /// </summary>
        public int option_linux_scale { get { return objectModel.option_linux_scale; } }
        public string option_linux_texture_page { get { return objectModel.option_linux_texture_page; } }
        public bool option_linux_enable_steam { get { return objectModel.option_linux_enable_steam; } }
        public bool option_linux_disable_sandbox { get { return objectModel.option_linux_disable_sandbox; } }

        /// <summary>
        /// Like the controller, passes the model to the base; the getters rely on m_pObject being a
        /// GMLinuxOptions_Model.
        /// </summary>
        public GMLinuxOptions_View(GMLinuxOptions_Model _model) : base(_model)
        {
        }
		
		/// <summary>
		/// Hides the base Clone with a typed version; the cast on the next line throws if the base
		/// returns another type.
		/// </summary>
		new public GMLinuxOptions_View Clone()
        {
            return (GMLinuxOptions_View)base.Clone();
        }
    }
    #endregion
}
