using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Serialization;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// "GMAnalyticsOptions" MVC Model.
/// </summary>
[DataContract]
public class GMAnalyticsOptions_Model : GMOptionsBase_Model
{
	//***********************************************************************************************************************
	#region Defines

	// MVCVersions.
	internal static MVCVersion	LatestMVCVersion	{ get { return MVCVersion.Parse( "1.0" ); } }

	// Child object accessors.
	public new GMAnalyticsOptions_Controller	controller	{ get { if ( this.m_controller == null ) { this.CreateController(); } return this.m_controller as GMAnalyticsOptions_Controller; } }
	/// <summary>
	/// The view is created lazily on first read, and the controller accessor above works the same
	/// way, so either can be read right after construction. The "as" cast yields null if CreateView
	/// stored an object of another type.
	/// </summary>
	public new GMAnalyticsOptions_View			view		{ get { if ( this.m_view == null ) { this.CreateView(); } return this.m_view as GMAnalyticsOptions_View; } }

	// Hierarchical structure accessors.
	public System.Type				parentType		{ get { return typeof( GMOptionsBase_Model ); } }
	/// <summary>
	/// Returns this same instance typed as the base model, so hierarchy walks reach the base
	/// members without a new object.
	/// </summary>
	public GMOptionsBase_Model		parent			{ get { return this; } }


	//\\ MODEL PROPERTIES //////////////////////////////////////////////////////////////////////////////////////////////////////

//NOTE: The model properties below should not be modified by user code.

	// Property storage.
	private bool						m_option_android_google_analytics_enable;
	/// <summary>
	/// Each option is stored in a private backing field, and the public accessors read it through
	/// the config layer. Copy and OverwriteWithModel compare and assign these fields directly, so a
	/// new option needs a field, an accessor and a line in both methods.
	/// </summary>
	private bool						m_option_ios_google_analytics_enable;
	private bool						m_option_html5_google_analytics_enable;
	private bool						m_option_html5_flurry_enable;
	/// <summary>
	/// The string ids start as empty strings rather than null, so the reference comparisons in Copy
	/// and OverwriteWithModel see two untouched models as equal.
	/// </summary>
	private string						m_option_html5_flurry_id							= "";
	private string						m_option_android_google_tracking_id					= "";
	private string						m_option_ios_google_tracking_id						= "";
	private string						m_option_html5_google_tracking_id					= "";

//NOTE: The model properties above should not be modified by user code.
	#endregion


	//***********************************************************************************************************************
	#region Constructors

	/// <summary>
	/// Referenced constructor.
	/// NOTE: Called by MVCCore when recreating models from stored references.
	/// </summary>
	public GMAnalyticsOptions_Model() : base()
	{
		// The model name is set in every constructor because it is the key the framework uses to
		// identify this model type.
		this.m_modelName = "GMAnalyticsOptions";

		// Both constructors that build a new model stamp the latest MVC version. The clone
		// constructor does not, leaving the version to whatever the base copies from the source
		// model.
		this.m_mvcversion = LatestMVCVersion;
	}


	/// <summary>
	/// Copy constructor.
	/// NOTE: Called by Clone methods for instantiating new clone objects.
	/// </summary>
	public GMAnalyticsOptions_Model( Guid _id, ModelManager _pModelManager ) : base( _id, _pModelManager )
	{
		this.m_modelName = "GMAnalyticsOptions";

		this.m_mvcversion = LatestMVCVersion;
	}


	/// <summary>
	/// Clone constructor.
	/// NOTE: Called by Clone methods for instantiating new clones.
	/// </summary>
	public GMAnalyticsOptions_Model( Guid _id, ModelManager _pModelManager, GMAnalyticsOptions_Model _cloneModel ) : base( _id, _pModelManager, _cloneModel )
	{
		// The version is not set here; it is left to the base clone constructor, which receives
		// the model being cloned.
		this.m_modelName = "GMAnalyticsOptions";
	}

	#endregion


	//***********************************************************************************************************************
	#region Methods


	//\\ MODEL PROPERTY ACCESSORS //////////////////////////////////////////////////////////////////////////////////////////////

//NOTE: The model property accessors below should not be modified by user code.

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_android_google_analytics_enable" - "Android Google analytics enable" ( bool type, Source setting ).
	/// </summary>
	[DataMember]
	public bool option_android_google_analytics_enable
	{
		get
		{
			// The getter returns the config-resolved value rather than the raw field, so the
			// active config can override the stored default. The cast assumes the config layer
			// returns the same type as the field.
			return (bool)GetConfigProperty( "option_android_google_analytics_enable", this.m_option_android_google_analytics_enable );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_android_google_analytics_enable ) ) { return; }

			// The value is stored through the config layer by ref, so it may land in the field or
			// in a config-specific override. The change event is raised only after the store, so
			// listeners read the new value.
			this.SetConfigProperty( "option_android_google_analytics_enable", value, ref  this.m_option_android_google_analytics_enable );
			Throw_OnChange( "option_android_google_analytics_enable" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_ios_google_analytics_enable" - "iOS Google analytics enable" ( bool type, Source setting ).
	/// </summary>
	[DataMember]
	public bool option_ios_google_analytics_enable
	{
		get
		{
			return (bool)GetConfigProperty( "option_ios_google_analytics_enable", this.m_option_ios_google_analytics_enable );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_ios_google_analytics_enable ) ) { return; }

			this.SetConfigProperty( "option_ios_google_analytics_enable", value, ref  this.m_option_ios_google_analytics_enable );
			Throw_OnChange( "option_ios_google_analytics_enable" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_html5_google_analytics_enable" - "HTML 5 Google analytics enable" ( bool type, Source setting ).
	/// </summary>
	[DataMember]
	public bool option_html5_google_analytics_enable
	{
		get
		{
			return (bool)GetConfigProperty( "option_html5_google_analytics_enable", this.m_option_html5_google_analytics_enable );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_html5_google_analytics_enable ) ) { return; }

			this.SetConfigProperty( "option_html5_google_analytics_enable", value, ref  this.m_option_html5_google_analytics_enable );
			Throw_OnChange( "option_html5_google_analytics_enable" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_html5_flurry_enable" - "HTML 5 Flurry enable" ( bool type, Source setting ).
	/// </summary>
	[DataMember]
	public bool option_html5_flurry_enable
	{
		get
		{
			return (bool)GetConfigProperty( "option_html5_flurry_enable", this.m_option_html5_flurry_enable );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_html5_flurry_enable ) ) { return; }

			this.SetConfigProperty( "option_html5_flurry_enable", value, ref  this.m_option_html5_flurry_enable );
			Throw_OnChange( "option_html5_flurry_enable" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_html5_flurry_id" - "HTML 5 Flurry API key" ( string type, Source setting ).
	/// </summary>
	[DataMember]
	public string option_html5_flurry_id
	{
		get
		{
			return (string)GetConfigProperty( "option_html5_flurry_id", this.m_option_html5_flurry_id );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_html5_flurry_id ) ) { return; }

			this.SetConfigProperty( "option_html5_flurry_id", value, ref  this.m_option_html5_flurry_id );
			Throw_OnChange( "option_html5_flurry_id" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_android_google_tracking_id" - "Android Google Tracking ID" ( string type, Source setting ).
	/// </summary>
	[DataMember]
	public string option_android_google_tracking_id
	{
		get
		{
			return (string)GetConfigProperty( "option_android_google_tracking_id", this.m_option_android_google_tracking_id );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_android_google_tracking_id ) ) { return; }

			this.SetConfigProperty( "option_android_google_tracking_id", value, ref  this.m_option_android_google_tracking_id );
			Throw_OnChange( "option_android_google_tracking_id" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_ios_google_tracking_id" - "iOS Google Tracking ID" ( string type, Source setting ).
	/// </summary>
	[DataMember]
	public string option_ios_google_tracking_id
	{
		get
		{
			return (string)GetConfigProperty( "option_ios_google_tracking_id", this.m_option_ios_google_tracking_id );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_ios_google_tracking_id ) ) { return; }

			this.SetConfigProperty( "option_ios_google_tracking_id", value, ref  this.m_option_ios_google_tracking_id );
			Throw_OnChange( "option_ios_google_tracking_id" );
		}
	}

	/// <summary>
	/// Model property accessor.
	/// "GMAnalyticsOptions.option_html5_google_tracking_id" - "HTML 5 Google Tracking ID" ( string type, Source setting ).
	/// </summary>
	[DataMember]
	public string option_html5_google_tracking_id
	{
		get
		{
			return (string)GetConfigProperty( "option_html5_google_tracking_id", this.m_option_html5_google_tracking_id );
		}

		set
		{
			// Prevent change logging.
			if ( this.m_locked || this.m_deleted || ComparePropertyValue( value, this.option_html5_google_tracking_id ) ) { return; }

			this.SetConfigProperty( "option_html5_google_tracking_id", value, ref  this.m_option_html5_google_tracking_id );
			Throw_OnChange( "option_html5_google_tracking_id" );
		}
	}

//NOTE: The model property accessors above should not be modified by user code.


	//\\ INSTANCE METHODS //////////////////////////////////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Performs a data transfer of the contents of a "GMAnalyticsOptions_Model" object.
	/// </summary>
	public override void Copy( ModelBase _copyModel, bool _sendEvents = true )
	{
		base.Copy( _copyModel, _sendEvents );

		GMAnalyticsOptions_Model newModel = _copyModel as GMAnalyticsOptions_Model;
		if ( newModel != null )
		{
			// Fields are copied directly, bypassing the config getters and the locked check. A
			// change event is raised only for fields that actually differ, and only when
			// _sendEvents is true.
			if ( this.m_option_android_google_analytics_enable != newModel.m_option_android_google_analytics_enable ) { this.m_option_android_google_analytics_enable = newModel.m_option_android_google_analytics_enable; if ( _sendEvents ) { Throw_OnChange( "option_android_google_analytics_enable" ); } }
			if ( this.m_option_ios_google_analytics_enable != newModel.m_option_ios_google_analytics_enable ) { this.m_option_ios_google_analytics_enable = newModel.m_option_ios_google_analytics_enable; if ( _sendEvents ) { Throw_OnChange( "option_ios_google_analytics_enable" ); } }
			if ( this.m_option_html5_google_analytics_enable != newModel.m_option_html5_google_analytics_enable ) { this.m_option_html5_google_analytics_enable = newModel.m_option_html5_google_analytics_enable; if ( _sendEvents ) { Throw_OnChange( "option_html5_google_analytics_enable" ); } }
			if ( this.m_option_html5_flurry_enable != newModel.m_option_html5_flurry_enable ) { this.m_option_html5_flurry_enable = newModel.m_option_html5_flurry_enable; if ( _sendEvents ) { Throw_OnChange( "option_html5_flurry_enable" ); } }
			// For strings, != compares contents, so an id with identical text is not treated as a
			// change.
			if ( this.m_option_html5_flurry_id != newModel.m_option_html5_flurry_id ) { this.m_option_html5_flurry_id = newModel.m_option_html5_flurry_id; if ( _sendEvents ) { Throw_OnChange( "option_html5_flurry_id" ); } }
			if ( this.m_option_android_google_tracking_id != newModel.m_option_android_google_tracking_id ) { this.m_option_android_google_tracking_id = newModel.m_option_android_google_tracking_id; if ( _sendEvents ) { Throw_OnChange( "option_android_google_tracking_id" ); } }
			if ( this.m_option_ios_google_tracking_id != newModel.m_option_ios_google_tracking_id ) { this.m_option_ios_google_tracking_id = newModel.m_option_ios_google_tracking_id; if ( _sendEvents ) { Throw_OnChange( "option_ios_google_tracking_id" ); } }
			if ( this.m_option_html5_google_tracking_id != newModel.m_option_html5_google_tracking_id ) { this.m_option_html5_google_tracking_id = newModel.m_option_html5_google_tracking_id; if ( _sendEvents ) { Throw_OnChange( "option_html5_google_tracking_id" ); } }
		}
	}


	/// <summary>
	/// Performs a data transfer and change detection of the contents of a "GMAnalyticsOptions_Model" object.
	/// -Called by MVC update methods on loaded project models.
	/// </summary>
	internal override void OverwriteWithModel( ModelBase _copyModel, List<ModelPropertyChange> _changeList )
	{
		base.OverwriteWithModel( _copyModel, _changeList );

		GMAnalyticsOptions_Model newModel = _copyModel as GMAnalyticsOptions_Model;
		if ( newModel != null )
		{
			// Instead of raising events, each field that differs is recorded in _changeList, and
			// the caller handles the notifications. _changeList must be non-null whenever any
			// field differs.
			if ( this.m_option_android_google_analytics_enable != newModel.m_option_android_google_analytics_enable ) { this.m_option_android_google_analytics_enable = newModel.m_option_android_google_analytics_enable; _changeList.Add( new ModelPropertyChange( this, "option_android_google_analytics_enable" ) ); }
			if ( this.m_option_ios_google_analytics_enable != newModel.m_option_ios_google_analytics_enable ) { this.m_option_ios_google_analytics_enable = newModel.m_option_ios_google_analytics_enable; _changeList.Add( new ModelPropertyChange( this, "option_ios_google_analytics_enable" ) ); }
			if ( this.m_option_html5_google_analytics_enable != newModel.m_option_html5_google_analytics_enable ) { this.m_option_html5_google_analytics_enable = newModel.m_option_html5_google_analytics_enable; _changeList.Add( new ModelPropertyChange( this, "option_html5_google_analytics_enable" ) ); }
			if ( this.m_option_html5_flurry_enable != newModel.m_option_html5_flurry_enable ) { this.m_option_html5_flurry_enable = newModel.m_option_html5_flurry_enable; _changeList.Add( new ModelPropertyChange( this, "option_html5_flurry_enable" ) ); }
			if ( this.m_option_html5_flurry_id != newModel.m_option_html5_flurry_id ) { this.m_option_html5_flurry_id = newModel.m_option_html5_flurry_id; _changeList.Add( new ModelPropertyChange( this, "option_html5_flurry_id" ) ); }
			if ( this.m_option_android_google_tracking_id != newModel.m_option_android_google_tracking_id ) { this.m_option_android_google_tracking_id = newModel.m_option_android_google_tracking_id; _changeList.Add( new ModelPropertyChange( this, "option_android_google_tracking_id" ) ); }
			if ( this.m_option_ios_google_tracking_id != newModel.m_option_ios_google_tracking_id ) { this.m_option_ios_google_tracking_id = newModel.m_option_ios_google_tracking_id; _changeList.Add( new ModelPropertyChange( this, "option_ios_google_tracking_id" ) ); }
			if ( this.m_option_html5_google_tracking_id != newModel.m_option_html5_google_tracking_id ) { this.m_option_html5_google_tracking_id = newModel.m_option_html5_google_tracking_id; _changeList.Add( new ModelPropertyChange( this, "option_html5_google_tracking_id" ) ); }
		}
	}


	/// <summary>
	/// Returns a list of all sub-models attached to this model.
	/// </summary>
	public override List<ModelBase> AllSubMVCModels()
	{
		return base.AllSubMVCModels();
	}


	/// <summary>
	/// Recreates the controller object and its MVC child objects.
	/// </summary>
	protected override void CreateController()
	{
		// The controller and view are rebuilt through CreateAccess so the lazy accessors can
		// recreate them after the references have been cleared.
		this.m_controller = this.CreateAccess( typeof( GMAnalyticsOptions_Controller ) );
	}


	/// <summary>
	/// Recreates the view object and its MVC child objects.
	/// </summary>
	protected override void CreateView()
	{
		this.m_view = this.CreateAccess( typeof( GMAnalyticsOptions_View ) );
	}


	/// <summary>
	/// Sets all MVC child object references to null without deleting the objects.
	/// -Called prior to CreateMVCObjectReferences and CreateAccess to prevent erasure of shared MVC.
	/// </summary>
	internal override void DeleteMVCObjectReferences()
	{
		base.DeleteMVCObjectReferences();
	}


	/// <summary>
	/// Sets all MVC child object references to null, deleting the objects.
	/// -Called before returning from CheckCleanUp to clear child MVC references.
	/// </summary>
	internal override void DestroyMVCObjectReferences()
	{
		base.DestroyMVCObjectReferences();
	}


	/// <summary>
	/// Calls Dispose on and sets all MVC child object references to null.
	/// -Called during the deletion of a CreateClone for this object stack to erase the clone's MVC stack.
	/// </summary>
	internal override void DisposeMVCObjectReferences()
	{
		base.DisposeMVCObjectReferences();
	}


	/// <summary>
	/// Creates a config model containing only non-null collections for serialisation scoped to the config name passed.
	/// </summary>
	internal override void PushConfig_Collections( string _configName )
	{
		base.PushConfig_Collections( _configName );
	}


	/// <summary>
	/// Returns this config model's non-null collections to their base hierarchy data.
	/// </summary>
	internal override void PopConfig_Collections()
	{
		base.PopConfig_Collections();
	}


	/// <summary>
	/// Called from the set method of resource array indexers to set the config variables of all model properties to prevent a resource from being overwritten when the game's configs are set.
	/// </summary>
	protected override void MVCConfigsFunction( MethodBase _method, object[] _params )
	{
	}


	/// <summary>
	/// Adds the config properties from this sub-MVC to the passed in dictionary.
	/// </summary>
	protected override void AddSubMVCDeltas( Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas )
	{
	}


	/// <summary>
	/// Creates a clone of this object.
	/// </summary>
	public new GMAnalyticsOptions_Model Clone()
	{
		return (GMAnalyticsOptions_Model)base.Clone();
	}

	#endregion
}
}
