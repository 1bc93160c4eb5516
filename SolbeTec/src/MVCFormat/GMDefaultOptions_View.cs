/*
 * Offers a read-only view over the same default-options model that the controller edits. Each slot
 * property returns the stored sub-model's own view, or null when that slot is empty, so views are
 * reached through the model rather than held here. There are no setters. The only change this
 * class can start is CreateDefaultOptions, which runs on the model just as the controller's method
 * does.
 */
using System;
using SolbeTec;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;
using System.Drawing.Imaging;

namespace SolbeTec.MVCFormat
{
public class GMDefaultOptions_View : GMOptionsBase_View
{
	/// <summary>
	/// Cast of the wrapped object; every property below dereferences it, so a null result would
	/// make each of them throw.
	/// </summary>
	private GMDefaultOptions_Model objectModel{ get { return m_pObject as GMDefaultOptions_Model; } }

#region Constructor
	internal override Type ModelType { get { return typeof( GMDefaultOptions_Model); } }
#pragma warning disable 114
	/// <summary>
	/// These two members hide base members of the same name, which is why warning 114 is silenced
	/// around them. parent returns this instance typed as the base view.
	/// </summary>
	public System.Type parentType { get { return typeof( GMOptionsBase_View ); } }
	public GMOptionsBase_View parent { get { return this; } }
#pragma warning restore 114
#endregion // Constructor

#region Properties
	
 	public GMAmazonFireOptions_View amazonfire
	{
		get
		{ 
			// An empty slot returns null instead of failing when .view is read.
			if ( objectModel.amazonfire == null )
			{
				return null;
			}
			return objectModel.amazonfire.view;
		}
	}
 	
 	public GMAnalyticsOptions_View analytics
	{
		get
		{ 
			if ( objectModel.analytics == null )
			{
				return null;
			}
			return objectModel.analytics.view;
		}
	}
 	
 	public GMAndroidOptions_View android
	{
		get
		{ 
			if ( objectModel.android == null )
			{
				return null;
			}
			return objectModel.android.view;
		}
	}
 	
 	public GMHtml5Options_View html5
	{
		get
		{ 
			if ( objectModel.html5 == null )
			{
				return null;
			}
			return objectModel.html5.view;
		}
	}
 	
 	public GMiOSOptions_View ios
	{
		get
		{ 
			if ( objectModel.ios == null )
			{
				return null;
			}
			return objectModel.ios.view;
		}
	}
 	
 	public GMLinuxOptions_View linux
	{
		get
		{ 
			if ( objectModel.linux == null )
			{
				return null;
			}
			return objectModel.linux.view;
		}
	}
 	
 	public GMMacOptions_View mac
	{
		get
		{ 
			if ( objectModel.mac == null )
			{
				return null;
			}
			return objectModel.mac.view;
		}
	}
 	
 	public GMMainOptions_View main
	{
		get
		{ 
			if ( objectModel.main == null )
			{
				return null;
			}
			return objectModel.main.view;
		}
	}
 	
 	public GMPS3Options_View ps3
	{
		get
		{ 
			if ( objectModel.ps3 == null )
			{
				return null;
			}
			return objectModel.ps3.view;
		}
	}
 	
 	public GMPS4Options_View ps4
	{
		get
		{ 
			if ( objectModel.ps4 == null )
			{
				return null;
			}
			return objectModel.ps4.view;
		}
	}
 	
 	public GMPSVitaOptions_View psvita
	{
		get
		{ 
			if ( objectModel.psvita == null )
			{
				return null;
			}
			return objectModel.psvita.view;
		}
	}
 	
 	public GMtvOSOptions_View tvos
	{
		get
		{ 
			if ( objectModel.tvos == null )
			{
				return null;
			}
			return objectModel.tvos.view;
		}
	}
 	
 	public GMWindowsOptions_View windows
	{
		get
		{ 
			if ( objectModel.windows == null )
			{
				return null;
			}
			return objectModel.windows.view;
		}
	}
 	
 	public GMXboxSeriesXSOptions_View xboxseriesxs
	{
		get
		{ 
			if ( objectModel.xboxseriesxs == null )
			{
				return null;
			}
			return objectModel.xboxseriesxs.view;
		}
	}
 	
 	public GMWasmOptions_View wasm
	{
		get
		{ 
			// The view and controller read the model independently, so a slot added to one must
			// also be added to the other.
			if ( objectModel.wasm == null )
			{
				return null;
			}
			return objectModel.wasm.view;
		}
	}
	
#endregion //Properties

#region Constructors
	/// <summary>
	/// The typed parameter matches the type objectModel casts to.
	/// </summary>
	public GMDefaultOptions_View( GMDefaultOptions_Model _model ) : base(_model)
	{
	}
#endregion // Constructors

	public new GMDefaultOptions_View Clone()
	{
		// The explicit cast throws if the base copy is not a GMDefaultOptions_View.
		return (GMDefaultOptions_View)base.Clone();
	}

	/// <summary>
	/// This function creates a set of default options for this object's GM:S export ON ALL TARGETS
	/// </summary>
	public void CreateDefaultOptions()
	{
		objectModel.CreateDefaultOptions();
	}

}
}
