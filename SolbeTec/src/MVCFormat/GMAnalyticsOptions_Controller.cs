using System;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// "GMAnalyticsOptions" MVC Controller.
/// </summary>
[Inspectable( "GMAnalyticsOptions", IsLocalised = false )]
public class GMAnalyticsOptions_Controller : GMOptionsBase_Controller
{
	//***********************************************************************************************************************
	#region Defines
	// Child object accessors.
	private GMAnalyticsOptions_Model	objectModel			{ get { return this.m_pObject as GMAnalyticsOptions_Model; } }
	/// <summary>
	/// The type returned here must match the model this controller wraps, because objectModel casts
	/// m_pObject with "as" and a mismatched model leaves it null.
	/// </summary>
	internal override Type				ModelType			{ get { return typeof( GMAnalyticsOptions_Model ); } }
	/// <summary>
	/// The view is read through the model's lazy accessor, so reading it here may create it.
	/// </summary>
	public new GMAnalyticsOptions_View	view				{ get { return this.m_pObject.view as GMAnalyticsOptions_View; } }

	// Hierarchical structure accessors.
	public System.Type				parentType		{ get { return typeof( GMOptionsBase_Controller ); } }
	/// <summary>
	/// Returns this same instance typed as the base controller, so hierarchy walks reach the base
	/// members.
	/// </summary>
	public GMOptionsBase_Controller	parent			{ get { return this; } }


	//\\ MODEL PROPERTY MAPPING ( 8 Properties ) ///////////////////////////////////////////////////////////////////////////////

//NOTE: The model property mapping below should not be modified by user code.

	/// <summary>
	/// "GMAnalyticsOptions.option_android_google_analytics_enable" controller property accessor ( bool type ).
	/// </summary>
	[Inspectable( "option_android_google_analytics_enable", "Inspector_Tooltip_option_android_google_analytics_enable", IsLocalised = false )]
	public bool option_android_google_analytics_enable
	{
		get
		{
			// The getter returns the model's config-resolved value.
			return this.objectModel.option_android_google_analytics_enable;
		}

		set
		{
			// The locked check here drops writes at the controller. The model setter checks
			// m_locked again and also ignores writes to deleted models and writes of an unchanged
			// value.
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_android_google_analytics_enable = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_ios_google_analytics_enable" controller property accessor ( bool type ).
	/// </summary>
	[Inspectable( "option_ios_google_analytics_enable", "Inspector_Tooltip_option_ios_google_analytics_enable", IsLocalised = false )]
	public bool option_ios_google_analytics_enable
	{
		get
		{
			return this.objectModel.option_ios_google_analytics_enable;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_ios_google_analytics_enable = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_google_analytics_enable" controller property accessor ( bool type ).
	/// </summary>
	[Inspectable( "option_html5_google_analytics_enable", "Inspector_Tooltip_option_html5_google_analytics_enable", IsLocalised = false )]
	public bool option_html5_google_analytics_enable
	{
		get
		{
			return this.objectModel.option_html5_google_analytics_enable;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_html5_google_analytics_enable = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_flurry_enable" controller property accessor ( bool type ).
	/// </summary>
	[Inspectable( "option_html5_flurry_enable", "Inspector_Tooltip_option_html5_flurry_enable", IsLocalised = false )]
	public bool option_html5_flurry_enable
	{
		get
		{
			return this.objectModel.option_html5_flurry_enable;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_html5_flurry_enable = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_flurry_id" controller property accessor ( string type ).
	/// </summary>
	[Inspectable( "option_html5_flurry_id", "Inspector_Tooltip_option_html5_flurry_id", IsLocalised = false )]
	public string option_html5_flurry_id
	{
		get
		{
			return this.objectModel.option_html5_flurry_id;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_html5_flurry_id = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_android_google_tracking_id" controller property accessor ( string type ).
	/// </summary>
	[Inspectable( "option_android_google_tracking_id", "Inspector_Tooltip_option_android_google_tracking_id", IsLocalised = false )]
	public string option_android_google_tracking_id
	{
		get
		{
			return this.objectModel.option_android_google_tracking_id;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_android_google_tracking_id = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_ios_google_tracking_id" controller property accessor ( string type ).
	/// </summary>
	[Inspectable( "option_ios_google_tracking_id", "Inspector_Tooltip_option_ios_google_tracking_id", IsLocalised = false )]
	public string option_ios_google_tracking_id
	{
		get
		{
			return this.objectModel.option_ios_google_tracking_id;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_ios_google_tracking_id = value;
			}
		}
	}

	/// <summary>
	/// "GMAnalyticsOptions.option_html5_google_tracking_id" controller property accessor ( string type ).
	/// </summary>
	[Inspectable( "option_html5_google_tracking_id", "Inspector_Tooltip_option_html5_google_tracking_id", IsLocalised = false )]
	public string option_html5_google_tracking_id
	{
		get
		{
			return this.objectModel.option_html5_google_tracking_id;
		}

		set
		{
			if ( !this.objectModel.locked )
			{
				this.objectModel.option_html5_google_tracking_id = value;
			}
		}
	}

//NOTE: The model property mapping above should not be modified by user code.
	#endregion


	//***********************************************************************************************************************
	#region Constructor

	/// <summary>
	/// Default constructor.
	/// </summary>
	public GMAnalyticsOptions_Controller( GMAnalyticsOptions_Model _model ) : base( _model )
	{
	}

	#endregion


	//***********************************************************************************************************************
	#region Methods

	/// <summary>
	/// Creates a clone of this "GMAnalyticsOptions" controller.
	/// </summary>
	public new GMAnalyticsOptions_Controller Clone()
	{
		// The base clone is cast back to this type, and the cast throws if the runtime type
		// differs.
		return (GMAnalyticsOptions_Controller)base.Clone();
	}

	#endregion
}
}
