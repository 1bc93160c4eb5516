/*
 * Exposes the Switch settings held by a GMSwitchOptions_Model as read-only properties. Each getter
 * reads straight through to the model at call time, so nothing is cached here. The model is handed
 * to the base constructor, and every getter later recovers it from m_pObject by casting.
 */
using System;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	public class GMSwitchOptions_View: GMOptionsBase_View
	{
		#region Private Properties
		
		/// <summary>
		/// The as cast yields null when m_pObject holds another type, so the getters below rely on
		/// the constructor having received a GMSwitchOptions_Model.
		/// </summary>
		private GMSwitchOptions_Model objectModel
		{
			get { return m_pObject as GMSwitchOptions_Model; }
		}
		#endregion

		#region Reflection required Properties

		internal override Type ModelType
		{
			get { return typeof(GMSwitchOptions_Model); }
		}

		public Type parentType
		{
			get { return typeof(GMOptionsBase_View); }
		}

		/// <summary>
		/// Returns this same instance typed as GMOptionsBase_View, the type that parentType names.
		/// </summary>
		public GMOptionsBase_View parent
		{
			get { return this; }
		}
		#endregion

		#region Properties
		
		public string option_switch_project_nmeta
		{
			get { return objectModel.option_switch_project_nmeta; }			
		}
		
		public bool option_switch_enable_nex_libraries
		{
			get { return objectModel.option_switch_enable_nex_libraries; }			
		}
		
		public bool option_switch_interpolate_pixels
		{
			get { return objectModel.option_switch_interpolate_pixels; }			
		}
		
		public int option_switch_scale
		{
			get { return objectModel.option_switch_scale; }			
		}
		
		public string option_switch_texture_page
		{
			get { return objectModel.option_switch_texture_page; }			
		}
		
		public bool option_switch_check_nsp_publish_errors
		{
			get { return objectModel.option_switch_check_nsp_publish_errors; }			
		}
		
		public bool option_switch_enable_fileaccess_checking
		{
			get { return objectModel.option_switch_enable_fileaccess_checking; }			
		}
		
		public bool option_switch_allow_debug_output
		{
			get { return objectModel.option_switch_allow_debug_output; }			
		}
		
		public string option_switch_splash_screen
		{
			get { return objectModel.option_switch_splash_screen; }			
		}
		
		public bool option_switch_use_splash
		{
			get { return objectModel.option_switch_use_splash; }			
		}
		
		#endregion
		
		#region Constructors

		public GMSwitchOptions_View(GMSwitchOptions_Model _model):
            base(_model)
		{
		}

		/// <summary>
		/// Hides the base Clone to give a typed result; the explicit cast throws
		/// InvalidCastException if the base returns an object of another type.
		/// </summary>
		public new GMSwitchOptions_View Clone()
		{
			return (GMSwitchOptions_View)base.Clone();
		}
		#endregion
	}
}
