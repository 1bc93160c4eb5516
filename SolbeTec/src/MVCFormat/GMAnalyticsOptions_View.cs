using System;
using System.Collections.Concurrent;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// "GMAnalyticsOptions" MVC View.
/// </summary>
public class GMAnalyticsOptions_View : GMOptionsBase_View
{
	//***********************************************************************************************************************
	#region Defines
	// Child object type.
	private GMAnalyticsOptions_Model	objectModel			{ get { return this.m_pObject as GMAnalyticsOptions_Model; } }
	/// <summary>
	/// The type returned here must match the wrapped model, because objectModel casts m_pObject
	/// with "as" and the read-only accessors below would throw on null.
	/// </summary>
	internal override Type				ModelType			{ get { return typeof( GMAnalyticsOptions_Model ); } }

	// Hierarchical structure accessors.
	public System.Type			parentType		{ get { return typeof( GMOptionsBase_View ); } }
	/// <summary>
	/// Returns this same instance typed as the base view, so hierarchy walks reach the base
	/// members.
	/// </summary>
	public GMOptionsBase_View	parent			{ get { return this; } }


	//\\ MODEL PROPERTY MAPPING ( 8 Properties ) /////////////////////////////////////////////////////////////////////////////

//NOTE: The model property mapping below should not be modified by user code.

	/// <summary>
	/// "GMAnalyticsOptions.option_android_google_analytics_enable" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_android_google_analytics_enable		{ get { return this.objectModel.option_android_google_analytics_enable; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_ios_google_analytics_enable" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_ios_google_analytics_enable		{ get { return this.objectModel.option_ios_google_analytics_enable; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_google_analytics_enable" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_html5_google_analytics_enable		{ get { return this.objectModel.option_html5_google_analytics_enable; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_flurry_enable" view property accessor ( bool type ).
	/// </summary>
	public	bool	option_html5_flurry_enable		{ get { return this.objectModel.option_html5_flurry_enable; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_flurry_id" view property accessor ( string type ).
	/// </summary>
	public	string	option_html5_flurry_id		{ get { return this.objectModel.option_html5_flurry_id; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_android_google_tracking_id" view property accessor ( string type ).
	/// </summary>
	public	string	option_android_google_tracking_id		{ get { return this.objectModel.option_android_google_tracking_id; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_ios_google_tracking_id" view property accessor ( string type ).
	/// </summary>
	public	string	option_ios_google_tracking_id		{ get { return this.objectModel.option_ios_google_tracking_id; } }

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_google_tracking_id" view property accessor ( string type ).
	/// </summary>
	public	string	option_html5_google_tracking_id		{ get { return this.objectModel.option_html5_google_tracking_id; } }

//NOTE: The model property mapping above should not be modified by user code.
	#endregion


	//***********************************************************************************************************************
	#region Constructor
	
	/// <summary>
	/// Default constructor.
	/// </summary>
	public GMAnalyticsOptions_View( GMAnalyticsOptions_Model _model ) : base( _model )
	{
	}

	#endregion


	//***********************************************************************************************************************
	#region Methods

	/// <summary>
	/// Creates a clone of this "GMAnalyticsOptions" view.
	/// </summary>
	public new GMAnalyticsOptions_View Clone()
	{
		// The base clone is cast back to this type, and the cast throws if the runtime type
		// differs.
		return (GMAnalyticsOptions_View)base.Clone();
	}

	#endregion
}
}
