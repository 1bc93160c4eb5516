/*
 * Controller for parameter-track models that adds setters for allowChildren and allowParameters on
 * top of everything inherited from GMBaseTrack_Controller. Its own objectModel casts to
 * GMParameterTrack_Model, while inherited members keep using the base cast, which still succeeds
 * because that model derives from GMBaseTrack_Model.
 */
using MVC = SolbeTec.MVC;
using SolbeTec.Inspector;
using System;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMParameterTrack", null, 2771, IsLocalised = false)]
	public class GMParameterTrack_Controller : GMBaseTrack_Controller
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

		new public GMParameterTrack_View view
		{
			get { return (m_pObject.view) as GMParameterTrack_View; }
		}

		new public System.Type parentType
		{
			get { return typeof(GMBaseTrack_Controller); }
		}

		new public GMBaseTrack_Controller parent
		{
			get { return this; }
		}

		#endregion
		
		#region Inspector Properties

		/// <summary>
		/// Declared with 'new', so this setter is reached only through a reference typed as
		/// GMParameterTrack_Controller; a locked model ignores the write.
		/// </summary>
		[Inspectable("allowChildren", "Inspector_Tooltip_allowChildren", 2800, IsLocalised = false)]
		new public bool allowChildren {
			get { return objectModel.allowChildren; }
			set { if(objectModel.locked == false) { objectModel.allowChildren = value; } }
		}
		[Inspectable("allowParameters", "Inspector_Tooltip_allowParameters", 2810, IsLocalised = false)]
		new public bool allowParameters {
			get { return objectModel.allowParameters; }
			set { if(objectModel.locked == false) { objectModel.allowParameters = value; } }
		}
		#endregion

		#region Defines

		#endregion
		#region Constructor

		public GMParameterTrack_Controller(GMParameterTrack_Model _model) : base(_model)
		{
		}

		#endregion

		#region Property Wrappers

        #endregion

		#region Functions
      
	    /// <summary>
	    /// Explicit cast of the inherited Clone result; it throws InvalidCastException if that
	    /// result is another type.
	    /// </summary>
	    public GMParameterTrack_Controller Clone()
	    {
		    return (GMParameterTrack_Controller) base.Clone(); 
	    }

		#endregion
	}
}
