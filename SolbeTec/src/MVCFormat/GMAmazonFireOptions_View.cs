using System;
using System.Collections.Concurrent;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// "GMAmazonFireOptions" MVC View.
/// </summary>
public class GMAmazonFireOptions_View : GMOptionsBase_View
{
	//***********************************************************************************************************************
	#region Defines
	// Child object type.
	private GMAmazonFireOptions_Model	objectModel			{ get { return this.m_pObject as GMAmazonFireOptions_Model; } }
	/// <summary>
	/// The type returned here must match the model this view wraps, because objectModel casts
	/// m_pObject with "as" and any other model type leaves it null, so every accessor below would
	/// then throw.
	/// </summary>
	internal override Type				ModelType			{ get { return typeof( GMAmazonFireOptions_Model ); } }

	// Hierarchical structure accessors.
	public System.Type			parentType		{ get { return typeof( GMOptionsBase_View ); } }
	/// <summary>
	/// Returns this same instance typed as the base view, so hierarchy walks reach the base members
	/// without a new object; parentType names that base type.
	/// </summary>
	public GMOptionsBase_View	parent			{ get { return this; } }


	//\\ MODEL PROPERTY MAPPING ( 43 Properties ) /////////////////////////////////////////////////////////////////////////////

//NOTE: The model property mapping below should not be modified by user code.

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_sync_android" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_sync_android		{ get { return this.objectModel.option_amazonfire_sync_android; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_display_name" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_display_name		{ get { return this.objectModel.option_amazonfire_display_name; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_version" view property accessor ( BuildVersion type ).
	/// </summary>
	public	BuildVersion	option_amazonfire_version		{ get { return this.objectModel.option_amazonfire_version; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_tools_from_version" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_tools_from_version		{ get { return this.objectModel.option_amazonfire_tools_from_version; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_build_tools" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_build_tools		{ get { return this.objectModel.option_amazonfire_build_tools; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_support_lib" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_support_lib		{ get { return this.objectModel.option_amazonfire_support_lib; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_target_sdk" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_target_sdk		{ get { return this.objectModel.option_amazonfire_target_sdk; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_minimum_sdk" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_minimum_sdk		{ get { return this.objectModel.option_amazonfire_minimum_sdk; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_compile_sdk" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_compile_sdk		{ get { return this.objectModel.option_amazonfire_compile_sdk; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_package_domain" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_package_domain		{ get { return this.objectModel.option_amazonfire_package_domain; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_package_company" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_package_company		{ get { return this.objectModel.option_amazonfire_package_company; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_package_product" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_package_product		{ get { return this.objectModel.option_amazonfire_package_product; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_orient_portrait" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_orient_portrait		{ get { return this.objectModel.option_amazonfire_orient_portrait; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_orient_portrait_flipped" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_orient_portrait_flipped		{ get { return this.objectModel.option_amazonfire_orient_portrait_flipped; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_orient_landscape" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_orient_landscape		{ get { return this.objectModel.option_amazonfire_orient_landscape; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_orient_landscape_flipped" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_orient_landscape_flipped		{ get { return this.objectModel.option_amazonfire_orient_landscape_flipped; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_gamepad_support" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_gamepad_support		{ get { return this.objectModel.option_amazonfire_gamepad_support; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_lint" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_lint		{ get { return this.objectModel.option_amazonfire_lint; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_install_location" view property accessor ( int type ).
	/// </summary>
	public	int	option_amazonfire_install_location		{ get { return this.objectModel.option_amazonfire_install_location; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_sleep_margin" view property accessor ( int type ).
	/// </summary>
	public	int	option_amazonfire_sleep_margin		{ get { return this.objectModel.option_amazonfire_sleep_margin; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_splash_screens_landscape" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_splash_screens_landscape		{ get { return this.objectModel.option_amazonfire_splash_screens_landscape; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_splash_screens_portrait" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_splash_screens_portrait		{ get { return this.objectModel.option_amazonfire_splash_screens_portrait; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_splash_time" view property accessor ( int type ).
	/// </summary>
	public	int	option_amazonfire_splash_time		{ get { return this.objectModel.option_amazonfire_splash_time; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_launchscreen_fill" view property accessor ( int type ).
	/// </summary>
	public	int	option_amazonfire_launchscreen_fill		{ get { return this.objectModel.option_amazonfire_launchscreen_fill; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_splashscreen_background_colour" view property accessor ( Colour type ).
	/// </summary>
	public	Colour	option_amazonfire_splashscreen_background_colour		{ get { return this.objectModel.option_amazonfire_splashscreen_background_colour; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_tv_banner" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_tv_banner		{ get { return this.objectModel.option_amazonfire_tv_banner; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_interpolate_pixels" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_interpolate_pixels		{ get { return this.objectModel.option_amazonfire_interpolate_pixels; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_screen_depth" view property accessor ( int type ).
	/// </summary>
	public	int	option_amazonfire_screen_depth		{ get { return this.objectModel.option_amazonfire_screen_depth; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_scale" view property accessor ( int type ).
	/// </summary>
	public	int	option_amazonfire_scale		{ get { return this.objectModel.option_amazonfire_scale; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_texture_page" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_texture_page		{ get { return this.objectModel.option_amazonfire_texture_page; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_icon_ldpi" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_icon_ldpi		{ get { return this.objectModel.option_amazonfire_icon_ldpi; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_icon_mdpi" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_icon_mdpi		{ get { return this.objectModel.option_amazonfire_icon_mdpi; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_icon_hdpi" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_icon_hdpi		{ get { return this.objectModel.option_amazonfire_icon_hdpi; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_icon_xhdpi" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_icon_xhdpi		{ get { return this.objectModel.option_amazonfire_icon_xhdpi; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_icon_xxhdpi" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_icon_xxhdpi		{ get { return this.objectModel.option_amazonfire_icon_xxhdpi; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_icon_xxxhdpi" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_icon_xxxhdpi		{ get { return this.objectModel.option_amazonfire_icon_xxxhdpi; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_permission_write_external_storage" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_permission_write_external_storage		{ get { return this.objectModel.option_amazonfire_permission_write_external_storage; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_permission_read_phone_state" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_permission_read_phone_state		{ get { return this.objectModel.option_amazonfire_permission_read_phone_state; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_permission_network_state" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_permission_network_state		{ get { return this.objectModel.option_amazonfire_permission_network_state; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_permission_internet" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_permission_internet		{ get { return this.objectModel.option_amazonfire_permission_internet; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_permission_bluetooth" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_permission_bluetooth		{ get { return this.objectModel.option_amazonfire_permission_bluetooth; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_permission_record_audio" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_amazonfire_permission_record_audio		{ get { return this.objectModel.option_amazonfire_permission_record_audio; } }

	/// <summary>
	/// "GMAmazonFireOptions.option_amazonfire_application_tag_inject" view property accessor ( string type ).
	/// </summary>
	public	string	option_amazonfire_application_tag_inject		{ get { return this.objectModel.option_amazonfire_application_tag_inject; } }

//NOTE: The model property mapping above should not be modified by user code.
	#endregion


	//***********************************************************************************************************************
	#region Constructor
	
	/// <summary>
	/// Default constructor.
	/// </summary>
	public GMAmazonFireOptions_View( GMAmazonFireOptions_Model _model ) : base( _model )
	{
	}

	#endregion


	//***********************************************************************************************************************
	#region Methods

	/// <summary>
	/// Creates a clone of this "GMAmazonFireOptions" view.
	/// </summary>
	public new GMAmazonFireOptions_View Clone()
	{
		// The base clone is cast back to this type; if the base produced anything other than a
		// GMAmazonFireOptions_View the cast throws rather than returning null.
		return (GMAmazonFireOptions_View)base.Clone();
	}

	#endregion
}
}
