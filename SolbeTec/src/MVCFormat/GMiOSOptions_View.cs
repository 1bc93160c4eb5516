/*
 * Exposes an iOS options model through a read-only view. Each public property reads the matching
 * member of the model at call time, and the view keeps no copies of its own. Because the class has
 * no setters, values are changed on the model itself. Clone returns a copy typed as this class
 * rather than as the base view.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
	public class GMiOSOptions_View : GMOptionsBase_View
	{
		/// <summary>
		/// The as-cast gives null when m_pObject is not a GMiOSOptions_Model, and then every getter
		/// below throws NullReferenceException instead of returning a default.
		/// </summary>
		private GMiOSOptions_Model objectModel { get { return m_pObject as GMiOSOptions_Model; } }
    	/// <summary>
    	/// Overrides the base member to name GMiOSOptions_Model as the model type for this view.
    	/// </summary>
    	internal override Type ModelType { get { return typeof(GMiOSOptions_Model); } }
		
		/// <summary>
		/// parentType and parent both report the base view; parent returns this same instance typed
		/// as GMOptionsBase_View, not a separate object.
		/// </summary>
		public Type parentType { get { return typeof(GMOptionsBase_View); } }
		public GMOptionsBase_View parent { get { return this; } }
		
		/// <summary>
		/// Each property is get-only and reads the model when called, so a value changed on the
		/// model shows on the next read with no refresh step.
		/// </summary>
		public string					option_ios_display_name					{ get { return objectModel.option_ios_display_name; } }
		public string					option_ios_bundle_name					{ get { return objectModel.option_ios_bundle_name; } }
		public BuildVersion				option_ios_version						{ get { return objectModel.option_ios_version; } }
		public string					option_ios_output_dir					{ get { return objectModel.option_ios_output_dir; } }
		public string					option_ios_team_id						{ get { return objectModel.option_ios_team_id; } }
		public bool						option_ios_orientation_portrait			{ get { return objectModel.option_ios_orientation_portrait; } }
		public bool						option_ios_orientation_portrait_flipped { get { return objectModel.option_ios_orientation_portrait_flipped; } }
		public bool						option_ios_orientation_landscape		{ get { return objectModel.option_ios_orientation_landscape; } }
		public bool						option_ios_orientation_landscape_flipped{ get { return objectModel.option_ios_orientation_landscape_flipped; } }
		public int						option_ios_devices						{ get { return objectModel.option_ios_devices; } }
		public bool						option_ios_defer_home_indicator			{ get { return objectModel.option_ios_defer_home_indicator; } }
		
		/// <summary>
		/// Icon entries are passed through as the strings stored in the model; the numeric suffix
		/// is only part of the name, and this view neither checks nor sizes any image.
		/// </summary>
		public string					option_ios_icon_iphone_app_120			{ get { return objectModel.option_ios_icon_iphone_app_120; } }
		public string					option_ios_icon_iphone_app_180			{ get { return objectModel.option_ios_icon_iphone_app_180; } }
		public string					option_ios_icon_ipad_app_76				{ get { return objectModel.option_ios_icon_ipad_app_76; } }
		public string					option_ios_icon_ipad_app_152			{ get { return objectModel.option_ios_icon_ipad_app_152; } }
		public string					option_ios_icon_ipad_pro_app_167		{ get { return objectModel.option_ios_icon_ipad_pro_app_167; } }
		public string					option_ios_icon_iphone_notification_40	{ get { return objectModel.option_ios_icon_iphone_notification_40; } }
		public string					option_ios_icon_iphone_notification_60	{ get { return objectModel.option_ios_icon_iphone_notification_60; } }
		public string					option_ios_icon_ipad_notification_20	{ get { return objectModel.option_ios_icon_ipad_notification_20; } }
		public string					option_ios_icon_ipad_notification_40	{ get { return objectModel.option_ios_icon_ipad_notification_40; } }
		public string					option_ios_icon_iphone_spotlight_80		{ get { return objectModel.option_ios_icon_iphone_spotlight_80; } }
		public string					option_ios_icon_iphone_spotlight_120	{ get { return objectModel.option_ios_icon_iphone_spotlight_120; } }
		public string					option_ios_icon_ipad_spotlight_40		{ get { return objectModel.option_ios_icon_ipad_spotlight_40; } }
		public string					option_ios_icon_ipad_spotlight_80		{ get { return objectModel.option_ios_icon_ipad_spotlight_80; } }
		public string					option_ios_icon_iphone_settings_58		{ get { return objectModel.option_ios_icon_iphone_settings_58; } }
		public string					option_ios_icon_iphone_settings_87		{ get { return objectModel.option_ios_icon_iphone_settings_87; } }
		public string					option_ios_icon_ipad_settings_29		{ get { return objectModel.option_ios_icon_ipad_settings_29; } }
		public string					option_ios_icon_ipad_settings_58		{ get { return objectModel.option_ios_icon_ipad_settings_58; } }
		public string					option_ios_icon_itunes_artwork_1024		{ get { return objectModel.option_ios_icon_itunes_artwork_1024; } }

		public Colour					option_ios_splashscreen_background_colour { get {return objectModel.option_ios_splashscreen_background_colour; } }
		public string					option_ios_launchscreen_image			{ get { return objectModel.option_ios_launchscreen_image; } }
		public string					option_ios_launchscreen_image_landscape	{ get { return objectModel.option_ios_launchscreen_image_landscape; } }
		/// <summary>
		/// Fill, like scale further down, is a plain int passed through unchanged; this view
		/// enforces no range on it.
		/// </summary>
		public int						option_ios_launchscreen_fill			{ get { return objectModel.option_ios_launchscreen_fill; } }

		public bool						option_ios_interpolate_pixels			{ get { return objectModel.option_ios_interpolate_pixels; } }
		public bool						option_ios_half_ipad1_textures			{ get { return objectModel.option_ios_half_ipad1_textures; } }
		public int						option_ios_scale						{ get { return objectModel.option_ios_scale; } }
		public string option_ios_texture_page						{ get { return objectModel.option_ios_texture_page; } }
		
		///
		/// Creator
		///
		public GMiOSOptions_View(GMiOSOptions_Model _model)
		: base(_model)
		{
		}

		/// <summary>
		/// Declared with new, so it hides rather than overrides the base Clone. A call through a
		/// GMOptionsBase_View reference runs the base method and gets the base return type.
		/// </summary>
		public new GMiOSOptions_View Clone()
		{
			// The cast throws InvalidCastException if base.Clone returns an object that is not a
			// GMiOSOptions_View.
			return (GMiOSOptions_View)base.Clone();
		} // End Clone
	} // End class
} // End namespace
