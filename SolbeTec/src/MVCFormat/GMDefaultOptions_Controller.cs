/*
 * Gives callers a controller over a default-options model that holds one options sub-model per
 * named slot (amazonfire, analytics, android and so on). Each slot property reads the stored
 * sub-model and returns that sub-model's own controller, or null when the slot is empty. Writes go
 * the other way: the given controller is turned back into its model by looking up its id in the
 * model manager, and the write is dropped while the model is locked. All state lives in the
 * wrapped model, so cloning and default creation are passed to the base class or the model.
 */
using System;
using SolbeTec;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;
using System.Drawing.Imaging;

namespace SolbeTec.MVCFormat
{
[Inspectable( "GMDefaultOptions", null, 1250, IsLocalised=false)]
public class GMDefaultOptions_Controller : GMOptionsBase_Controller
{
	/// <summary>
	/// Typed access to the wrapped object. The as-cast yields null rather than throwing if
	/// m_pObject holds some other model type, and every property below dereferences it.
	/// </summary>
	private GMDefaultOptions_Model objectModel{ get { return m_pObject as GMDefaultOptions_Model; } }

#region Constructor
	internal override System.Type ModelType { get { return typeof( GMDefaultOptions_Model); } }
	/// <summary>
	/// Hides the base view with the derived type by casting the model's view; the result is null if
	/// that view is not a GMDefaultOptions_View.
	/// </summary>
	public new GMDefaultOptions_View view{ get { return m_pObject.view as GMDefaultOptions_View; } }
	public System.Type parentType { get { return typeof( GMOptionsBase_Controller ); } }
	/// <summary>
	/// Returns this same instance, typed as the base controller that parentType names.
	/// </summary>
	public GMOptionsBase_Controller parent { get { return this; } }
#endregion // Constructor

#region Properties

	[Inspectable( "amazonfire", "Inspector_Tooltip_amazonfire", 1279, IsLocalised=false)]
	public GMAmazonFireOptions_Controller amazonfire
	{
		get
		{
			// An empty slot returns null, so callers must check before use; reading .controller on
			// a missing sub-model would throw.
			if ( objectModel.amazonfire == null )
			{
				return null;
			}
			return objectModel.amazonfire.controller;
		}
		set
		{
			// Writes to a locked model are ignored without error, so the setter gives no sign of
			// whether the assignment took effect.
			if ( !objectModel.locked )
			{
				// Only the controller's id is used, and the stored object is whatever FindObject
				// returns for that id. Because value.id is read unconditionally, value must be
				// non-null.
				objectModel.amazonfire = m_pObject.ModelManager.FindObject<GMAmazonFireOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "analytics", "Inspector_Tooltip_analytics", 1289, IsLocalised=false)]
	public GMAnalyticsOptions_Controller analytics
	{
		get
		{
			if ( objectModel.analytics == null )
			{
				return null;
			}
			return objectModel.analytics.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				// Same id lookup as amazonfire; the generic argument fixes which model type
				// FindObject is asked for, and it must match the model property's type.
				objectModel.analytics = m_pObject.ModelManager.FindObject<GMAnalyticsOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "android", "Inspector_Tooltip_android", 1299, IsLocalised=false)]
	public GMAndroidOptions_Controller android
	{
		get
		{
			if ( objectModel.android == null )
			{
				return null;
			}
			return objectModel.android.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.android = m_pObject.ModelManager.FindObject<GMAndroidOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "html5", "Inspector_Tooltip_html5", 1309, IsLocalised=false)]
	public GMHtml5Options_Controller html5
	{
		get
		{
			if ( objectModel.html5 == null )
			{
				return null;
			}
			return objectModel.html5.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.html5 = m_pObject.ModelManager.FindObject<GMHtml5Options_Model>( value.id );
			}
		}
	}

	[Inspectable( "ios", "Inspector_Tooltip_ios", 1319, IsLocalised=false)]
	public GMiOSOptions_Controller ios
	{
		get
		{
			if ( objectModel.ios == null )
			{
				return null;
			}
			return objectModel.ios.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.ios = m_pObject.ModelManager.FindObject<GMiOSOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "linux", "Inspector_Tooltip_linux", 1329, IsLocalised=false)]
	public GMLinuxOptions_Controller linux
	{
		get
		{
			if ( objectModel.linux == null )
			{
				return null;
			}
			return objectModel.linux.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.linux = m_pObject.ModelManager.FindObject<GMLinuxOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "mac", "Inspector_Tooltip_mac", 1339, IsLocalised=false)]
	public GMMacOptions_Controller mac
	{
		get
		{
			if ( objectModel.mac == null )
			{
				return null;
			}
			return objectModel.mac.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.mac = m_pObject.ModelManager.FindObject<GMMacOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "main", "Inspector_Tooltip_main", 1349, IsLocalised=false)]
	public GMMainOptions_Controller main
	{
		get
		{
			if ( objectModel.main == null )
			{
				return null;
			}
			return objectModel.main.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				// The main slot follows the same null-on-read, ignore-when-locked, id-on-write
				// rules as the target slots.
				objectModel.main = m_pObject.ModelManager.FindObject<GMMainOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "ps3", "Inspector_Tooltip_ps3", 1359, IsLocalised=false)]
	public GMPS3Options_Controller ps3
	{
		get
		{
			if ( objectModel.ps3 == null )
			{
				return null;
			}
			return objectModel.ps3.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.ps3 = m_pObject.ModelManager.FindObject<GMPS3Options_Model>( value.id );
			}
		}
	}

	[Inspectable( "ps4", "Inspector_Tooltip_ps4", 1369, IsLocalised=false)]
	public GMPS4Options_Controller ps4
	{
		get
		{
			if ( objectModel.ps4 == null )
			{
				return null;
			}
			return objectModel.ps4.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.ps4 = m_pObject.ModelManager.FindObject<GMPS4Options_Model>( value.id );
			}
		}
	}

	[Inspectable( "psvita", "Inspector_Tooltip_psvita", 1379, IsLocalised=false)]
	public GMPSVitaOptions_Controller psvita
	{
		get
		{
			if ( objectModel.psvita == null )
			{
				return null;
			}
			return objectModel.psvita.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.psvita = m_pObject.ModelManager.FindObject<GMPSVitaOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "tvos", "Inspector_Tooltip_tvos", 1389, IsLocalised=false)]
	public GMtvOSOptions_Controller tvos
	{
		get
		{
			if ( objectModel.tvos == null )
			{
				return null;
			}
			return objectModel.tvos.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.tvos = m_pObject.ModelManager.FindObject<GMtvOSOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "windows", "Inspector_Tooltip_windows", 1399, IsLocalised=false)]
	public GMWindowsOptions_Controller windows
	{
		get
		{
			if ( objectModel.windows == null )
			{
				return null;
			}
			return objectModel.windows.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.windows = m_pObject.ModelManager.FindObject<GMWindowsOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "xboxseriesxs", "Inspector_Tooltip_xboxseriesxs", 1409, IsLocalised=false)]
	public GMXboxSeriesXSOptions_Controller xboxseriesxs
	{
		get
		{
			if ( objectModel.xboxseriesxs == null )
			{
				return null;
			}
			return objectModel.xboxseriesxs.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.xboxseriesxs = m_pObject.ModelManager.FindObject<GMXboxSeriesXSOptions_Model>( value.id );
			}
		}
	}

	[Inspectable( "wasm", "Inspector_Tooltip_wasm", 1419, IsLocalised=false)]
	public GMWasmOptions_Controller wasm
	{
		get
		{
			if ( objectModel.wasm == null )
			{
				return null;
			}
			return objectModel.wasm.controller;
		}
		set
		{
			if ( !objectModel.locked )
			{
				// Every slot repeats this pattern. Adding a slot needs a matching property on the
				// model plus all three parts here: the null check, the lock check and the typed
				// lookup.
				objectModel.wasm = m_pObject.ModelManager.FindObject<GMWasmOptions_Model>( value.id );
			}
		}
	}

#endregion //Properties

#region Constructors
	/// <summary>
	/// Only a GMDefaultOptions_Model is accepted, which is the type objectModel casts to.
	/// </summary>
	public GMDefaultOptions_Controller( GMDefaultOptions_Model _model ) : base(_model)
	{
	}
#endregion // Constructors

	public new GMDefaultOptions_Controller Clone()
	{
		// Hides the base Clone with a typed version; the explicit cast throws if the base copy is
		// not a GMDefaultOptions_Controller.
		return (GMDefaultOptions_Controller)base.Clone();
	}

	/// <summary>
	/// This function creates a set of default options for this object's GM:S export ON ALL TARGETS
	/// </summary>
	public void CreateDefaultOptions()
	{
		// Runs on the model, so the new options become visible through the slot properties above
		// without any state being kept here.
		objectModel.CreateDefaultOptions();
	}
}
}
