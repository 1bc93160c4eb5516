/*
 * Exposes the tvOS game options held by a GMtvOSOptions_Model through two typed wrappers: a
 * controller that reads and writes each option, and a view that only reads them. Neither wrapper
 * stores option data. Every accessor goes straight to the model fetched from m_pObject, so both
 * always show the model's current values. Writes go through the controller, which drops them
 * without notice while the model reports locked. Attributes on the controller properties give each
 * option its inspector and preference metadata, including image sizes and default file paths, and
 * the typed view and Clone members hide the base versions with new, so which one runs depends on
 * the static type of the reference.
 */
using System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Controller over a GMtvOSOptions_Model that adds no fields and keeps no state of its own, so
    /// two controllers on one model see the same values. objectModel uses an as cast, so if
    /// m_pObject is not a GMtvOSOptions_Model it yields null, and any option accessor then throws
    /// NullReferenceException instead of returning a default.
    /// </summary>
    [SolbeTec.Inspector.InspectableAttribute("GMtvOSOptions", null, 720, IsLocalised=false)]
    public class GMtvOSOptions_Controller : GMOptionsBase_Controller
    {
      // model
      
      /// <summary>Returns the Model this Controller is assigned to</summary>
      private GMtvOSOptions_Model objectModel { get { return m_pObject as GMtvOSOptions_Model; } }
      
      /// <summary>Returns the Type of the Model that the Controller works on</summary>
      internal override Type ModelType { get { return typeof(GMtvOSOptions_Model); } }

      // view
      
      /// <summary>Enables easy access to the relevant view</summary>
      public new GMtvOSOptions_View view { get { return (m_pObject.view as GMtvOSOptions_View); } }
      
      // parent
      
      /// <summary>Enables access to the parent class type</summary>
      public Type parentType { get { return typeof(GMOptionsBase_Controller); } }
      
      /// <summary>Enables easy access to the parent object</summary>
      public GMOptionsBase_Controller parent { get { return this; } }
      
      
      // local data accessors

      /// <summary>Game Maker string property "tvos_display_name" [tooltip=Inspector_Tooltip_option_tvos_display_name]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_display_name", "Inspector_Tooltip_option_tvos_display_name", 749, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.General.Product Information.display_name", 
                                                int.MaxValue,
                                                "Display Name",
                                                "ggs_displayname",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
      public string option_tvos_display_name
      {
        // Every getter here forwards to the model on each read with no caching, so a change made
        // straight on the model, or through another controller, shows up at the next read. Reads
        // are not gated by locked, so a locked model can still be read through the controller.
        get { return objectModel.option_tvos_display_name; }
        set
        {
          // The locked flag is read at the moment of each assignment. While it is true the value
          // is discarded silently, with no exception or return value, so callers cannot tell a
          // dropped write from an accepted one. No equality check is made here, so assigning the
          // current value still reaches the model setter.
          if (!objectModel.locked) { objectModel.option_tvos_display_name = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_bundle_name" [tooltip=Inspector_Tooltip_option_tvos_bundle_name]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_bundle_name", "Inspector_Tooltip_option_tvos_bundle_name", 760, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.General.Product Information.bundle_name", 
                                                int.MaxValue,
                                                "Bundle Id",
                                                "ggs_bundle_id",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
      public string option_tvos_bundle_name
      {
        // Display name and bundle name are plain strings passed through unchanged. Nothing in the
        // controller trims, validates or rejects an empty string or null, so whatever the caller
        // assigns is what the model receives.
        get { return objectModel.option_tvos_bundle_name; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_bundle_name = value; }
        }
      }

      /// <summary>Game Maker build version property "tvos_version" [tooltip=Inspector_Tooltip_option_tvos_version]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_version", "Inspector_Tooltip_option_tvos_version", 771, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.General.Product Information.version", 
                                                int.MaxValue,
                                                "Version",
                                                "ggs_version",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_string, 3)]
      public SolbeTec.Core.Utils.BuildVersion option_tvos_version
      {
        // The Prefs entry declares this option as text_string with a trailing 3, yet the property
        // type is BuildVersion. No conversion between text and BuildVersion happens in this class;
        // the value goes to and from the model without conversion.
        get { return objectModel.option_tvos_version; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_version = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_output_dir" [tooltip=Inspector_Tooltip_option_tvos_output_dir]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_output_dir", "Inspector_Tooltip_option_tvos_output_dir", 782, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.General.Product Information.app_output", 
                                                int.MaxValue,
                                                "App Output",
                                                "ggs_app_output",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_string)]
      public string option_tvos_output_dir
      {
        // The preference key for this option ends in app_output, while the property and model
        // member are named output_dir. The attribute binds the two together, so renaming either
        // side means changing the key string or the property to match.
        get { return objectModel.option_tvos_output_dir; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_output_dir = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_team_id" [tooltip=Inspector_Tooltip_option_tvos_team_id]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_team_id", "Inspector_Tooltip_option_tvos_team_id", 793, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.General.Product Information.team_identifier", 
                                                int.MaxValue,
                                                "Team Identifier",
                                                "ggs_team_identifier",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_string,
                                                "tooltip:ggs_team_id_tooltip")]
      public string option_tvos_team_id
      {
        // Team identifier is the only option whose Prefs attribute carries a tooltip: argument
        // after the preference type. Every option, this one included, also names a tooltip key in
        // its Inspectable attribute.
        get { return objectModel.option_tvos_team_id; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_team_id = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_icon_400" [tooltip=Inspector_Tooltip_option_tvos_icon_400]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_icon_400", "Inspector_Tooltip_option_tvos_icon_400", 804, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Icons.400", 
                                                int.MaxValue,
                                                "400x240 icon",
                                                "ggs_icon_400",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                400,
                                                240,
                                                "icons\\400.png",
                                                "",
                                                false,
                                                "icon")]
      public string option_tvos_icon_400
      {
        // For the icon and image options, the two integers after text_filename match the size in
        // the label (400 and 240 for 400x240), and the next string is a default relative path. In
        // C# the doubled backslash is one character, so the path read at runtime is icons\400.png.
        // The icon entries also add an empty string, false and "icon", which the Top Shelf and
        // splash entries leave out.
        get { return objectModel.option_tvos_icon_400; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_icon_400 = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_icon_400_2x" [tooltip=Inspector_Tooltip_option_tvos_icon_400_2x]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_icon_400_2x", "Inspector_Tooltip_option_tvos_icon_400_2x", 815, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Icons.400_2x", 
                                                int.MaxValue,
                                                "400x240 2x icon",
                                                "ggs_icon_400_2x",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                800,
                                                480,
                                                "icons\\400_2x.png",
                                                "",
                                                false,
                                                "icon")]
      public string option_tvos_icon_400_2x
      {
        // Each 2x entry doubles both integers of its base entry, so 400x240 becomes 800x480 here.
        // Its default file gains a _2x suffix in the same folder.
        get { return objectModel.option_tvos_icon_400_2x; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_icon_400_2x = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_icon_1280" [tooltip=Inspector_Tooltip_option_tvos_icon_1280]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_icon_1280", "Inspector_Tooltip_option_tvos_icon_1280", 826, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Icons.1280", 
                                                int.MaxValue,
                                                "1280x768 icon",
                                                "ggs_icon_1280",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                1280,
                                                768,
                                                "icons\\1280.png",
                                                "",
                                                false,
                                                "icon")]
      public string option_tvos_icon_1280
      {
        // The 1280 icon has no 2x partner in this class, and its entry pairs 1280 with 768.
        get { return objectModel.option_tvos_icon_1280; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_icon_1280 = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_topshelf" [tooltip=Inspector_Tooltip_option_tvos_topshelf]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_topshelf", "Inspector_Tooltip_option_tvos_topshelf", 837, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Top Shelf.top_shelf", 
                                                int.MaxValue,
                                                "Top Shelf Image",
                                                "ggs_top_shelf",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                1920,
                                                720,
                                                "topshelf\\topshelf.png")]
      public string option_tvos_topshelf
      {
        // The Top Shelf and splash options store only a file name string, and their sizes sit in
        // attribute metadata. Nothing in this setter checks that the named file exists or has
        // those dimensions.
        get { return objectModel.option_tvos_topshelf; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_topshelf = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_topshelf_2x" [tooltip=Inspector_Tooltip_option_tvos_topshelf_2x]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_topshelf_2x", "Inspector_Tooltip_option_tvos_topshelf_2x", 848, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Top Shelf.top_shelf_2x", 
                                                int.MaxValue,
                                                "Top Shelf Image 2x",
                                                "ggs_top_shelf_2x",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                3840,
                                                1440,
                                                "topshelf\\topshelf_2x.png")]
      public string option_tvos_topshelf_2x
      {
        // Doubling 1920x720 gives 3840x1440, the same 2x rule the icons follow.
        get { return objectModel.option_tvos_topshelf_2x; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_topshelf_2x = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_topshelf_wide" [tooltip=Inspector_Tooltip_option_tvos_topshelf_wide]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_topshelf_wide", "Inspector_Tooltip_option_tvos_topshelf_wide", 859, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Top Shelf.top_shelf_wide", 
                                                int.MaxValue,
                                                "Top Shelf Image Wide",
                                                "ggs_top_shelf_wide",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                2320,
                                                720,
                                                "topshelf\\topshelf_wide.png")]
      public string option_tvos_topshelf_wide
      {
        // Both standard Top Shelf images are 720 high: 1920x720 for the normal one and 2320x720
        // for the wide one. The wide image therefore differs only in width, by 400 pixels.
        get { return objectModel.option_tvos_topshelf_wide; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_topshelf_wide = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_topshelf_wide_2x" [tooltip=Inspector_Tooltip_option_tvos_topshelf_wide_2x]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_topshelf_wide_2x", "Inspector_Tooltip_option_tvos_topshelf_wide_2x", 870, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Top Shelf.top_shelf_wide_2x", 
                                                int.MaxValue,
                                                "Top Shelf Image Wide 2x",
                                                "ggs_top_shelf_wide_2x",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                4640,
                                                1440,
                                                "topshelf\\topshelf_wide_2x.png")]
      public string option_tvos_topshelf_wide_2x
      {
        // 4640x1440 is 2320x720 doubled, so the wide 2x image is 800 pixels wider than the normal
        // 2x image at 3840.
        get { return objectModel.option_tvos_topshelf_wide_2x; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_topshelf_wide_2x = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_splashscreen" [tooltip=Inspector_Tooltip_option_tvos_splashscreen]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_splashscreen", "Inspector_Tooltip_option_tvos_splashscreen", 881, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Splash Screen.splash_screen", 
                                                int.MaxValue,
                                                "Splash Screen",
                                                "ggs_splash_screen",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                1920,
                                                1080,
                                                "splash\\splash.png")]
      public string option_tvos_splashscreen
      {
        // The splash entries use 1920x1080, a 16:9 size, and 3840x2160 for 2x, unlike the Top
        // Shelf heights of 720 and 1440.
        get { return objectModel.option_tvos_splashscreen; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_splashscreen = value; }
        }
      }

      /// <summary>Game Maker string property "tvos_splashscreen_2x" [tooltip=Inspector_Tooltip_option_tvos_splashscreen_2x]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_splashscreen_2x", "Inspector_Tooltip_option_tvos_splashscreen_2x", 892, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Splash Screen.splash_screen_2x", 
                                                int.MaxValue,
                                                "Splash Screen 2x",
                                                "ggs_splash_screen_2x",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.text_filename,
                                                3840,
                                                2160,
                                                "splash\\splash_2x.png")]
      public string option_tvos_splashscreen_2x
      {
        get { return objectModel.option_tvos_splashscreen_2x; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_splashscreen_2x = value; }
        }
      }

      /// <summary>Game Maker property: "option_tvos_splash_time" <para>Tooltip value:"Inspector_Tooltip_option_tvos_splash_time"</para></summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_splash_time", "Inspector_Tooltip_option_tvos_splash_time", 903, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Images.Splash Screen.splash_time", 
                                                int.MaxValue,
                                                "Minimum Display Time",
                                                "ggs_minimum_display_time",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.Enum,
                                                "ggs_0_seconds",
                                                "ggs_1_seconds",
                                                "ggs_2_seconds",
                                                "ggs_3_seconds",
                                                "ggs_4_seconds",
                                                "ggs_5_seconds",
                                                "ggs_6_seconds",
                                                "ggs_7_seconds",
                                                "ggs_8_seconds",
                                                "ggs_9_seconds",
                                                "ggs_10_seconds")]
      public int option_tvos_splash_time
      {
        // Unlike the other Enum preferences' string or two-choice values, this one is backed by an
        // int, and its Prefs entry lists eleven labels, for 0 through 10 seconds. The setter
        // passes any int through, so 11 or -1 reaches the model unchanged, and no mapping to a
        // label happens in this class.
        get { return objectModel.option_tvos_splash_time; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_splash_time = value; }
        }
      }

      /// <summary>Game Maker bool property "tvos_interpolate_pixels" [tooltip=Inspector_Tooltip_option_tvos_interpolate_pixels]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_interpolate_pixels", "Inspector_Tooltip_option_tvos_interpolate_pixels", 914, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Graphics.Options.interpolate_pixels", 
                                                int.MaxValue,
                                                "Interpolate colours between pixels",
                                                "ggs_interpolate_pixels",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
      public bool option_tvos_interpolate_pixels
      {
        // The two bool options have only two states, so unlike the Enum options they cannot hold a
        // value outside their listed choices.
        get { return objectModel.option_tvos_interpolate_pixels; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_interpolate_pixels = value; }
        }
      }

      /// <summary>Game Maker int property "tvos_scale" [tooltip=Inspector_Tooltip_option_tvos_scale]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_scale", "Inspector_Tooltip_option_tvos_scale", 925, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Graphics.Options.scale", 
                                                int.MaxValue,
                                                "Scaling",
                                                "ggs_scaling",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.Enum,
                                                "ggs_graphics_scale_keepaspectratio",
                                                "ggs_graphics_scale_fullscale")]
      public int option_tvos_scale
      {
        // Scaling lists two labels, keep aspect ratio and then full scale. As with the splash
        // time, the int is not range-checked here, so values other than the two choices are passed
        // to the model.
        get { return objectModel.option_tvos_scale; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_scale = value; }
        }
      }

      /// <summary>Game Maker property: "option_tvos_texture_page" <para>Tooltip value:"Inspector_Tooltip_option_tvos_texture_page"</para></summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_texture_page", "Inspector_Tooltip_option_tvos_texture_page", 936, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Graphics.Options.texture_page", 
                                                int.MaxValue,
                                                "Texture Page Size",
                                                "ggs_texturepage_size",
                                                SolbeTec.Core.Utils.Preferences.ePrefType.Enum,
                                                "tvos","256x256",
                                                "512x512",
                                                "1024x1024",
                                                "2048x2048",
                                                "4096x4096",
                                                "8192x8192")]
      public string option_tvos_texture_page
      {
        // The texture page option is an Enum preference backed by a string rather than an int, so
        // the value held is text. The setter does not check it against the listed sizes such as
        // 2048x2048.
        get { return objectModel.option_tvos_texture_page; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_texture_page = value; }
        }
      }

      /// <summary>Game Maker bool property "tvos_display_cursor" [tooltip=Inspector_Tooltip_option_tvos_display_cursor]</summary>
      [SolbeTec.Inspector.InspectableAttribute("option_tvos_display_cursor", "Inspector_Tooltip_option_tvos_display_cursor", 947, IsLocalised=false)]
      [SolbeTec.Core.Utils.Preferences.Prefs("game.tvOS.Graphics.Options.display_cursor", 
                                                  int.MaxValue,
                                                  "Display the cursor",
                                                  "ggs_display_cursor",
                                                  SolbeTec.Core.Utils.Preferences.ePrefType.boolean)]
      public bool option_tvos_display_cursor
      {
        // The third Inspectable argument rises by 11 from one option to the next in declaration
        // order, from 749 for the display name to 947 here. The class attribute itself uses 720.
        get { return objectModel.option_tvos_display_cursor; }
        set
        {
          if (!objectModel.locked) { objectModel.option_tvos_display_cursor = value; }
        }
      }

      /// <summary>
      /// The constructor only hands the model to the base constructor. With no fields of its own
      /// the controller has nothing more to set up, and every option accessor reads the model back
      /// through m_pObject.
      /// </summary>
      public GMtvOSOptions_Controller(GMtvOSOptions_Model _model)
        :       
        base(_model)
      {
      }

      /// <summary>Returns a typed clone of this Controller</summary>
      public new GMtvOSOptions_Controller Clone()
      {
            // The explicit cast throws InvalidCastException if base.Clone returns an object that
            // is not a GMtvOSOptions_Controller. Because Clone is hidden with new rather than
            // overridden, a call through a GMOptionsBase_Controller reference, such as the parent
            // property, runs the base Clone and returns the base type.
            return (GMtvOSOptions_Controller)base.Clone();
      }
    }

    /// <summary>
    /// Read-only counterpart of the controller over the same model, with the same nineteen options
    /// but getters only. It declares no Inspectable or Prefs attributes, so the inspector and
    /// preference metadata exist only on the controller. It resolves its model with the same as
    /// cast, so a mismatched m_pObject makes every getter throw NullReferenceException.
    /// </summary>
    public class GMtvOSOptions_View : GMOptionsBase_View
    {
      // model
      
      /// <summary>Returns the Model this View is assigned to</summary>
      private GMtvOSOptions_Model objectModel { get { return m_pObject as GMtvOSOptions_Model; } }
      
      /// <summary>Returns the Type of the Model that the View works on</summary>
      internal override Type ModelType { get { return typeof(GMtvOSOptions_Model); } }

      // parent
      
      /// <summary>Enables access to the parent class type</summary>
      public Type parentType { get { return typeof(GMOptionsBase_View); } }
      
      /// <summary>Enables easy access to the parent object</summary>
      public GMOptionsBase_View parent { get { return this; } }
      
      
      /// <summary>Game Maker property: "option_tvos_display_name"</summary>
      public string option_tvos_display_name
      {
        // View getters ignore locked, so a locked model stays fully readable here, and the view
        // offers no route to change a value.
        get { return objectModel.option_tvos_display_name; }
      }

      /// <summary>Game Maker property: "option_tvos_bundle_name"</summary>
      public string option_tvos_bundle_name
      {
        get { return objectModel.option_tvos_bundle_name; }
      }

      /// <summary>Game Maker property: "option_tvos_version"</summary>
      public SolbeTec.Core.Utils.BuildVersion option_tvos_version
      {
        // The view returns the model's BuildVersion directly, with no conversion to the text form
        // named in the controller's Prefs entry.
        get { return objectModel.option_tvos_version; }
      }

      /// <summary>Game Maker property: "option_tvos_output_dir"</summary>
      public string option_tvos_output_dir
      {
        get { return objectModel.option_tvos_output_dir; }
      }

      /// <summary>Game Maker property: "option_tvos_team_id"</summary>
      public string option_tvos_team_id
      {
        get { return objectModel.option_tvos_team_id; }
      }

      /// <summary>Game Maker property: "option_tvos_icon_400"</summary>
      public string option_tvos_icon_400
      {
        get { return objectModel.option_tvos_icon_400; }
      }

      /// <summary>Game Maker property: "option_tvos_icon_400_2x"</summary>
      public string option_tvos_icon_400_2x
      {
        get { return objectModel.option_tvos_icon_400_2x; }
      }

      /// <summary>Game Maker property: "option_tvos_icon_1280"</summary>
      public string option_tvos_icon_1280
      {
        get { return objectModel.option_tvos_icon_1280; }
      }

      /// <summary>Game Maker property: "option_tvos_topshelf"</summary>
      public string option_tvos_topshelf
      {
        get { return objectModel.option_tvos_topshelf; }
      }

      /// <summary>Game Maker property: "option_tvos_topshelf_2x"</summary>
      public string option_tvos_topshelf_2x
      {
        get { return objectModel.option_tvos_topshelf_2x; }
      }

      /// <summary>Game Maker property: "option_tvos_topshelf_wide"</summary>
      public string option_tvos_topshelf_wide
      {
        get { return objectModel.option_tvos_topshelf_wide; }
      }

      /// <summary>Game Maker property: "option_tvos_topshelf_wide_2x"</summary>
      public string option_tvos_topshelf_wide_2x
      {
        get { return objectModel.option_tvos_topshelf_wide_2x; }
      }

      /// <summary>Game Maker property: "option_tvos_splashscreen"</summary>
      public string option_tvos_splashscreen
      {
        get { return objectModel.option_tvos_splashscreen; }
      }

      /// <summary>Game Maker property: "option_tvos_splashscreen_2x"</summary>
      public string option_tvos_splashscreen_2x
      {
        get { return objectModel.option_tvos_splashscreen_2x; }
      }

      /// <summary>Game Maker property: "option_tvos_splash_time"</summary>
      public int option_tvos_splash_time
      {
        // The view returns the raw int for splash time, not a label. Any translation to the eleven
        // labels in the controller's Prefs entry is left to the caller.
        get { return objectModel.option_tvos_splash_time; }
      }

      /// <summary>Game Maker property: "option_tvos_interpolate_pixels"</summary>
      public bool option_tvos_interpolate_pixels
      {
        get { return objectModel.option_tvos_interpolate_pixels; }
      }

      /// <summary>Game Maker property: "option_tvos_scale"</summary>
      public int option_tvos_scale
      {
        get { return objectModel.option_tvos_scale; }
      }

      /// <summary>Game Maker property: "option_tvos_texture_page"</summary>
      public string option_tvos_texture_page
      {
        get { return objectModel.option_tvos_texture_page; }
      }

      /// <summary>Game Maker property: "option_tvos_display_cursor"</summary>
      public bool option_tvos_display_cursor
      {
        get { return objectModel.option_tvos_display_cursor; }
      }

      /// <summary>
      /// As with the controller, only the model is passed to the base. The view has no fields, so
      /// two views over one model always agree.
      /// </summary>
      public GMtvOSOptions_View(GMtvOSOptions_Model _model)
        :       
        base(_model)
      {

      }

      /// <summary>Returns a typed clone of this View</summary>
      public new GMtvOSOptions_View Clone()
      {
            // The cast rule here matches the controller's Clone. A call through the parent
            // property, typed as GMOptionsBase_View, runs the base Clone instead of this one.
            return (GMtvOSOptions_View)base.Clone();
      }
    }
}
