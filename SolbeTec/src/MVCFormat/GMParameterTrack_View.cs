/*
 * Read-only view for parameter-track models that redeclares allowChildren and allowParameters
 * through its own GMParameterTrack_Model cast and inherits everything else from GMBaseTrack_View.
 */
using MVC = SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.MVC.Sequences;
using System;

namespace SolbeTec.MVCFormat
{
	public class GMParameterTrack_View : GMBaseTrack_View
	{
		#region Types, Models and Views

		private GMParameterTrack_Model objectModel
		{
			get { return m_pObject as GMParameterTrack_Model; }
		}

		override internal System.Type ModelType
		{
			get { return typeof(GMParameterTrack_Model); }
		}

		new public System.Type parentType
		{
			get { return typeof(GMBaseTrack_View); }
		}

		new public GMBaseTrack_View parent
		{
			get { return this; }
		}

		#endregion
		
		#region Inspector Properties

		/// <summary>
		/// Hides the base property with 'new'. Both versions reach the same overridden model
		/// property, so they give the same value.
		/// </summary>
		new public bool allowChildren
		{
			get { return objectModel.allowChildren; }
		}
		new public bool allowParameters
		{
			get { return objectModel.allowParameters; }
		}
		#endregion
		#region Constructor

		public GMParameterTrack_View(GMParameterTrack_Model _model) : base(_model)
		{
		}

		#endregion

		#region Functions
      
	    public GMParameterTrack_View Clone()
	    {
		    return (GMParameterTrack_View) base.Clone(); 
	    }

		#endregion
	}
}
