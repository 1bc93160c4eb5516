/*
 * Exposes a game's Windows Phone build settings to the preferences system and stores each value in
 * a model object. Each public property carries a Prefs attribute that gives a dotted key path, a
 * shared numeric argument, a display label, a string id, a value kind and sometimes extra
 * arguments. Each getter reads the same-named member of the model, and each setter writes it only
 * while the model is not locked. The model is reached through the inherited m_pObject, cast with
 * as, and the view is taken from that same object. Clone defers to the base and casts the result
 * back to this type.
 */
using System;

using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
  /// <summary>
  /// GMWinPhoneOptions Controller
  /// </summary>
  /// 	<b>parent array</b>
  /// 		parent Base Options Controller
  /// 	parent end
  public class GMWinPhoneOptions_Controller : GMOptionsBase_Controller
  {
    #region Variables
    /// <summary>
    /// Model of this Controller
    /// </summary>
    private GMWinPhoneOptions_Model objectModel { get { return m_pObject as GMWinPhoneOptions_Model; } }
    /// <summary>
    /// Model Type of this Controller
    /// </summary>
    internal override Type ModelType
    {
      // Names the model type this controller pairs with, the same type the constructor takes and
      // that objectModel casts m_pObject to; if m_pObject held any other type, that as cast would
      // yield null and every option property below would throw NullReferenceException.
      get { return typeof(GMWinPhoneOptions_Model); }
    }
    /// <summary>
    /// Controller View
    /// </summary>
    public GMWinPhoneOptions_View view { get { return m_pObject.view as GMWinPhoneOptions_View; } }
    #endregion
    #region Inherited
    /// <summary>
    /// Parent Controller Type
    /// </summary>
    public Type parentType
    {
      // Reports the base class type rather than this class's own type, so callers that inspect
      // parentType see GMOptionsBase_Controller.
      get { return typeof(GMOptionsBase_Controller); }
    }
    /// <summary>
    /// Parent Controller if it exists
    /// </summary>
    public GMOptionsBase_Controller parent
    {
      // Returns this same instance typed as its base class, not a separate parent object, so
      // anything read or written through parent lands on this controller and its model.
      get { return this; }
    }
    #endregion
    #region ExposedVariables

	/// <summary>
	/// The first dotted segments of the key path (game, Windows Phone, General, Product
	/// Information) are shared by the neighbouring options, grouping them under one path prefix;
	/// every Prefs attribute in this class passes the same second argument, so it never tells one
	/// option from another here.
	/// </summary>
	[Prefs(@"game.Windows Phone.General.Product Information.display_name", 2147483647, "Display Name", "ggs_displayname", ePrefType.text_string)]
	public string option_winphone_display_name 
	{
			get 
			{ 
			   	// Every getter in this class passes straight through to the model with no caching
			   	// or conversion, so the value seen is whatever the model currently holds.
			   	return objectModel.option_winphone_display_name ; 
			}
			set
			{ 
				// Every setter in this class follows this pattern: when the model is locked the
				// assignment is dropped without an exception or return value, so a caller cannot
				// tell from the setter alone whether the write took effect.
				if(!objectModel.locked)
					objectModel.option_winphone_display_name = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Product Information.description", 2147483647, "Description", "ggs_description", ePrefType.text_string)]
	public string option_winphone_description 
	{
			get 
			{ 
			   	return objectModel.option_winphone_description ; 
			}
			set
			{ 
				// The description text is stored as given; nothing here trims it, checks its
				// length or rejects null or empty strings.
				if(!objectModel.locked)
					objectModel.option_winphone_description = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Product Information.author", 2147483647, "Author", "ggs_author", ePrefType.text_string)]
	public string option_winphone_author 
	{
			get 
			{ 
			   	return objectModel.option_winphone_author ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_author = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Product Information.publisher", 2147483647, "Publisher", "ggs_publisher", ePrefType.text_string)]
	public string option_winphone_publisher 
	{
			get 
			{ 
			   	return objectModel.option_winphone_publisher ; 
			}
			set
			{ 
				// Publisher and publisher id are separate model members, so setting one never
				// changes the other.
				if(!objectModel.locked)
					objectModel.option_winphone_publisher = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Product Information.publisher_id", 2147483647, "Publisher Id", "ggs_publisher_id", ePrefType.text_string)]
	public string option_winphone_publisher_id 
	{
			get 
			{ 
			   	return objectModel.option_winphone_publisher_id ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_publisher_id = value;
			}
	}

	/// <summary>
	/// Unlike the other text_string options, this attribute carries an extra trailing argument, and
	/// the property is typed BuildVersion, not string, so the value is handed to the model as a
	/// BuildVersion object.
	/// </summary>
	[Prefs(@"game.Windows Phone.General.Product Information.version", 2147483647, "Version", "ggs_version", ePrefType.text_string, 4 )]
	public SolbeTec.Core.Utils.BuildVersion option_winphone_version 
	{
			get 
			{ 
			   	return objectModel.option_winphone_version ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_version = value;
			}
	}

	/// <summary>
	/// The three orientation flags are independent booleans; nothing here stops all of them being
	/// false or checks them against each other.
	/// </summary>
	[Prefs(@"game.Windows Phone.General.Orientation.landscape_allowed", 2147483647, "Allow Landscape Orientation", "ggs_landscape_orientation", ePrefType.boolean)]
	public bool option_winphone_landscape_allowed 
	{
			get 
			{ 
			   	return objectModel.option_winphone_landscape_allowed ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_landscape_allowed = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Orientation.portrait_allowed", 2147483647, "Allow Portrait Orientation", "ggs_portrait_orientation", ePrefType.boolean)]
	public bool option_winphone_portrait_allowed 
	{
			get 
			{ 
			   	return objectModel.option_winphone_portrait_allowed ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_portrait_allowed = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Orientation.landscape_flipped_allowed", 2147483647, "Allow Flipped Landscape Orientation", "ggs_flipped_landscape_orientation", ePrefType.boolean)]
	public bool option_winphone_landscape_flipped_allowed 
	{
			get 
			{ 
			   	return objectModel.option_winphone_landscape_flipped_allowed ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_landscape_flipped_allowed = value;
			}
	}

	/// <summary>
	/// The three resolution flags are likewise independent, and each setter updates only its own
	/// flag.
	/// </summary>
	[Prefs(@"game.Windows Phone.General.Resolution.supports_wvga", 2147483647, "Support WVGA Resolution", "ggs_wvga_resolution", ePrefType.boolean)]
	public bool option_winphone_supports_wvga 
	{
			get 
			{ 
			   	return objectModel.option_winphone_supports_wvga ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_supports_wvga = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Resolution.supports_wxga", 2147483647, "Support WXGA Resolution", "ggs_wxga_resolution", ePrefType.boolean)]
	public bool option_winphone_supports_wxga 
	{
			get 
			{ 
			   	return objectModel.option_winphone_supports_wxga ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_supports_wxga = value;
			}
	}

	[Prefs(@"game.Windows Phone.General.Resolution.supports_720p", 2147483647, "Support 720p Resolution", "ggs_720p_resolution", ePrefType.boolean)]
	public bool option_winphone_supports_720p 
	{
			get 
			{ 
			   	return objectModel.option_winphone_supports_720p ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_supports_720p = value;
			}
	}

	/// <summary>
	/// The Enum kind is paired with two string ids in the extra arguments, but the property itself
	/// is an int, and nothing in the setter limits that int to the number of ids listed.
	/// </summary>
	[Prefs(@"game.Windows Phone.General.Product Information.genre", 2147483647, "Genre", "ggs_genre", ePrefType.Enum, new object[] {@"ggs_application",@"ggs_game"})]
	public int option_winphone_genre 
	{
			get 
			{ 
			   	return objectModel.option_winphone_genre ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_genre = value;
			}
	}

	/// <summary>
	/// A single boolean holds whether the capability named in the label is enabled; the label text
	/// carries that capability name as written.
	/// </summary>
	[Prefs(@"game.Windows Phone.Permissions.record_audio_capability", 2147483647, "Enable ID_CAP_MICROPHONE permission", "ggs_enable_ID_CAP_MICROPHONE_permission", ePrefType.boolean)]
	public bool option_winphone_record_audio_capability 
	{
			get 
			{ 
			   	return objectModel.option_winphone_record_audio_capability ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_record_audio_capability = value;
			}
	}

	/// <summary>
	/// The splash screen options pass an empty extra-argument array, unlike the icon and tile
	/// images below, which pass sizes and a path.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Images.Splash Screens.480", 2147483647, "480x800 splash screen", "ggs_480_splash", ePrefType.image_path, new object[]{})]
	public string option_winphone_480_splash_image 
	{
			get 
			{ 
			   	return objectModel.option_winphone_480_splash_image ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_480_splash_image = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Images.Splash Screens.720", 2147483647, "720x1280 splash screen", "ggs_720_splash", ePrefType.image_path, new object[]{})]
	public string option_winphone_720_splash_image 
	{
			get 
			{ 
			   	return objectModel.option_winphone_720_splash_image ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_720_splash_image = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Images.Splash Screens.768", 2147483647, "768x1280 splash screen", "ggs_768_splash", ePrefType.image_path, new object[]{})]
	public string option_winphone_768_splash_image 
	{
			get 
			{ 
			   	return objectModel.option_winphone_768_splash_image ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_768_splash_image = value;
			}
	}

	/// <summary>
	/// The extra arguments here take the form of two ints, a relative path, an empty string, false
	/// and a tag string; the two iconic images below use the same six-part form with their own
	/// numbers and paths.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Images.icon_image", 2147483647, "Icon", "ggs_icon", ePrefType.image_path, new object[]{(int)99,(int)99,@"icons\99.png","",false,@"icon"})]
	public string option_winphone_icon_image 
	{
			get 
			{ 
			   	return objectModel.option_winphone_icon_image ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_icon_image = value;
			}
	}

	/// <summary>
	/// This Enum option lists its choices as literal size strings and is typed string, whereas the
	/// other Enum options here (genre, scale, tile type) are typed int, so its model value is the
	/// chosen text itself.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Options.texture_page", 2147483647, "Texture Page Size", "ggs_texturepage_size", ePrefType.Enum, new object[] {@"256x256",@"512x512",@"1024x1024",@"2048x2048",@"4096x4096"})]
	public string option_winphone_texture_page 
	{
			get 
			{ 
			   	return objectModel.option_winphone_texture_page ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_texture_page = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Options.interpolate_pixels", 2147483647, "Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
	public bool option_winphone_interpolate_pixels 
	{
			get 
			{ 
			   	return objectModel.option_winphone_interpolate_pixels ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_interpolate_pixels = value;
			}
	}

	/// <summary>
	/// Scaling is an int chosen from two string ids; as with genre, the setter passes any int
	/// through unchecked.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Options.scale", 2147483647, "Scaling", "ggs_scaling", ePrefType.Enum, new object[]{@"ggs_graphics_scale_keepaspectratio",@"ggs_graphics_scale_fullscale"})]
	public int option_winphone_scale 
	{
			get 
			{ 
			   	return objectModel.option_winphone_scale ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_scale = value;
			}
	}

	/// <summary>
	/// Tile type chooses among three ids, and the flip, iconic and cycle option groups below line
	/// up with those ids by name; nothing in this controller enables or hides one group according
	/// to the current tile type.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.type", 2147483647, "Tile Type", "ggs_tile_type", ePrefType.Enum, new object[] {@"ggs_tiles_flip",@"ggs_tiles_iconic",@"ggs_tiles_cycle"})]
	public int option_winphone_tile_type 
	{
			get 
			{ 
			   	return objectModel.option_winphone_tile_type ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_tile_type = value;
			}
	}

	/// <summary>
	/// The flip image options use a three-part extra-argument form of width, height and relative
	/// path; for example, the small front image gives 159 by 159 and a path under a flip folder.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.small_front", 2147483647, "Small Front Flip Image", "ggs_small_front_flip_image", ePrefType.image_path, new object[]{(int)159,(int)159,@"flip\small_front.png"})]
	public string option_winphone_flip_small_front 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_small_front ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_small_front = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.medium_front", 2147483647, "Medium Front Flip Image", "ggs_medium_front_flip_image", ePrefType.image_path, new object[]{(int)336,(int)336,@"flip\medium_front.png"})]
	public string option_winphone_flip_medium_front 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_medium_front ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_medium_front = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.medium_back", 2147483647, "Medium Back Flip Image", "ggs_medium_back_flip_image", ePrefType.image_path, new object[]{(int)336,(int)336,@"flip\medium_back.png"})]
	public string option_winphone_flip_medium_back 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_medium_back ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_medium_back = value;
			}
	}

	/// <summary>
	/// The wide flip images give 691 by 336, a different width and height, while the medium ones
	/// give 336 by 336.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.wide_front", 2147483647, "Wide Front Flip Image", "ggs_wide_front_flip_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"flip\wide_front.png"})]
	public string option_winphone_flip_wide_front 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_wide_front ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_wide_front = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.wide_back", 2147483647, "Wide Back Flip Image", "ggs_wide_back_flip_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"flip\wide_back.png"})]
	public string option_winphone_flip_wide_back 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_wide_back ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_wide_back = value;
			}
	}

	/// <summary>
	/// The flip content texts sit under the same Flip Images key group as the images but are plain
	/// text_string values with no extra arguments.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.flip_content_front", 2147483647, "Flip Content Front", "ggs_front_flip_content", ePrefType.text_string)]
	public string option_winphone_flip_content_front 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_content_front ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_content_front = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Flip Images.flip_content_back", 2147483647, "Flip Content Back", "ggs_back_flip_content", ePrefType.text_string)]
	public string option_winphone_flip_content_back 
	{
			get 
			{ 
			   	return objectModel.option_winphone_flip_content_back ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_flip_content_back = value;
			}
	}

	/// <summary>
	/// The small iconic gives 110 by 110, followed by the same empty string, false and tag pattern
	/// as the main icon.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.small", 2147483647, "Small Iconic", "ggs_small_iconic", ePrefType.image_path, new object[]{(int)110,(int)110,@"iconics\small.png","",false,@"icon"})]
	public string option_winphone_iconics_small 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconics_small ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconics_small = value;
			}
	}

	/// <summary>
	/// This property is typed object rather than string, unlike the other image_path options, so
	/// whatever value is assigned is handed to the model unchanged with no conversion to a path
	/// string.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.wide", 2147483647, "Wide Iconic", "ggs_wide_iconic", ePrefType.image_path, new object[]{(int)202,(int)202,@"iconics\wide.png","",false,@"icon"})]
	public object option_winphone_iconics_wide 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconics_wide ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconics_wide = value;
			}
	}

	/// <summary>
	/// The three iconic wide content lines are independent text options numbered 1 to 3 in both key
	/// and label.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.iconic_wide_content_1", 2147483647, "Iconic Wide 1 Content", "ggs_iconic_wide_content1", ePrefType.text_string)]
	public string option_winphone_iconic_wide_content_1 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconic_wide_content_1 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconic_wide_content_1 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.iconic_wide_content_2", 2147483647, "Iconic Wide 2 Content", "ggs_iconic_wide_content2", ePrefType.text_string)]
	public string option_winphone_iconic_wide_content_2 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconic_wide_content_2 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconic_wide_content_2 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.iconic_wide_content_3", 2147483647, "Iconic Wide 3 Content", "ggs_iconic_wide_content3", ePrefType.text_string)]
	public string option_winphone_iconic_wide_content_3 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconic_wide_content_3 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconic_wide_content_3 = value;
			}
	}

	/// <summary>
	/// The colour option is typed as the library's Colour type and declared with the colour kind;
	/// the setter stores the value as given, like the other setters.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.iconic_background_colour", 2147483647, "Iconic Background Colour", "ggs_iconic_background_colour", ePrefType.colour)]
	public SolbeTec.Core.Utils.Colour option_winphone_iconic_background_colour 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconic_background_colour ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconic_background_colour = value;
			}
	}

	/// <summary>
	/// The iconic message is a free text option stored unchanged.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Iconics.iconic_message", 2147483647, "Iconic Message", "ggs_iconic_message", ePrefType.text_string)]
	public string option_winphone_iconic_message 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iconic_message ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iconic_message = value;
			}
	}

	/// <summary>
	/// The cycle images start with a small 159 by 159 image; nine wide images follow, each 691 by
	/// 336 with its own numbered path.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.small", 2147483647, "Small Cycle Image", "ggs_small_cycle_image", ePrefType.image_path, new object[]{(int)159,(int)159,@"cycle\small.png"})]
	public string option_winphone_cycleimage_small 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_small ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_small = value;
			}
	}

	/// <summary>
	/// The wide cycle options differ only in their number, which appears in the key, label, id,
	/// file name and model member alike; any edit to one of them has to keep those five places in
	/// step.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide1", 2147483647, "Wide 1 Cycle Image", "ggs_wide1_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide1.png"})]
	public string option_winphone_cycleimage_wide1 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide1 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide1 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide2", 2147483647, "Wide 2 Cycle Image", "ggs_wide2_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide2.png"})]
	public string option_winphone_cycleimage_wide2 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide2 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide2 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide3", 2147483647, "Wide 3 Cycle Image", "ggs_wide3_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide3.png"})]
	public string option_winphone_cycleimage_wide3 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide3 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide3 = value;
			}
	}

	/// <summary>
	/// The same numbering pattern continues through the fourth wide cycle image.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide4", 2147483647, "Wide 4 Cycle Image", "ggs_wide4_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide4.png"})]
	public string option_winphone_cycleimage_wide4 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide4 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide4 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide5", 2147483647, "Wide 5 Cycle Image", "ggs_wide5_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide5.png"})]
	public string option_winphone_cycleimage_wide5 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide5 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide5 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide6", 2147483647, "Wide 6 Cycle Image", "ggs_wide6_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide6.png"})]
	public string option_winphone_cycleimage_wide6 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide6 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide6 = value;
			}
	}

	/// <summary>
	/// The seventh wide cycle image repeats the pattern, with its own path under the cycle folder.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide7", 2147483647, "Wide 7 Cycle Image", "ggs_wide7_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide7.png"})]
	public string option_winphone_cycleimage_wide7 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide7 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide7 = value;
			}
	}

	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide8", 2147483647, "Wide 8 Cycle Image", "ggs_wide8_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide8.png"})]
	public string option_winphone_cycleimage_wide8 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide8 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide8 = value;
			}
	}

	/// <summary>
	/// The ninth is the last wide cycle image; no model member beyond wide9 is read or written
	/// here.
	/// </summary>
	[Prefs(@"game.Windows Phone.Graphics.Tiles.Cycle Images.wide9", 2147483647, "Wide 9 Cycle Image", "ggs_wide9_cycle_image", ePrefType.image_path, new object[]{(int)691,(int)336,@"cycle\wide9.png"})]
	public string option_winphone_cycleimage_wide9 
	{
			get 
			{ 
			   	return objectModel.option_winphone_cycleimage_wide9 ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_cycleimage_wide9 = value;
			}
	}

	/// <summary>
	/// The sandbox flag sits under its own In App Purchases key group, separate from General,
	/// Permissions and Graphics, and like every other option it follows the model's lock.
	/// </summary>
	[Prefs(@"game.Windows Phone.In App Purchases.Sandbox", 2147483647, "Enable IAP Sandbox", "ggs_enable_iap_sandbox", ePrefType.boolean)]
	public bool option_winphone_iap_sandbox 
	{
			get 
			{ 
			   	return objectModel.option_winphone_iap_sandbox ; 
			}
			set
			{ 
				if(!objectModel.locked)
					objectModel.option_winphone_iap_sandbox = value;
			}
	}
    #endregion
    #region Constructors
    /// <summary>
    /// Hands the model straight to the base constructor and does nothing more; all the properties
    /// above rely on m_pObject being this GMWinPhoneOptions_Model.
    /// </summary>
    public GMWinPhoneOptions_Controller(GMWinPhoneOptions_Model _model) : base(_model)
    {
    }
    #endregion

		#region Clone
		/// <summary>
		/// Hides the base Clone with new rather than overriding it, so only calls made through a
		/// GMWinPhoneOptions_Controller reference reach this version, while calls through a base
		/// reference run the base method directly.
		/// </summary>
		public new GMWinPhoneOptions_Controller Clone()
		{
			// The explicit cast throws InvalidCastException if the base Clone returns anything
			// other than a GMWinPhoneOptions_Controller, rather than returning null.
			return (GMWinPhoneOptions_Controller)base.Clone();
		}
		#endregion
  }
}
