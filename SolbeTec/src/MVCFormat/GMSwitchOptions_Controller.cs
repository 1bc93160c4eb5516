/*
 * Exposes the settings of a GMSwitchOptions_Model to the inspector as attributed properties. Each
 * getter reads straight from the model, and each setter writes to it only while the model's locked
 * flag is false. The model is reached through m_pObject, which is cast again on every access.
 * Writes go through the model's own properties, so any checks or events they carry still apply.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Edits a GMSwitchOptions_Model; every setter is dropped while the model is locked.
	/// </summary>
	[Inspectable("GMSwitchOptions", null, IsLocalised = false)]
	public class GMSwitchOptions_Controller : GMOptionsBase_Controller
	{
		/// <summary>
		/// The as cast yields null when m_pObject is not a GMSwitchOptions_Model, and every
		/// property below would then throw a NullReferenceException.
		/// </summary>
		private GMSwitchOptions_Model objectModel { get { return m_pObject as GMSwitchOptions_Model; } }
		internal override Type ModelType { get { return typeof(GMSwitchOptions_Model); } }
		/// <summary>
		/// Hides the base view with one typed as GMSwitchOptions_View; the cast gives null if the
		/// model's view is of another type.
		/// </summary>
		public new GMSwitchOptions_View view { get { return m_pObject.view as GMSwitchOptions_View; } }
		public new Type parentType { get { return typeof(GMOptionsBase_Controller); } }
		/// <summary>
		/// Returns this controller itself, typed as the base class named by parentType.
		/// </summary>
		public new GMOptionsBase_Controller parent { get { return this; } }

		[Inspectable("option_switch_project_nmeta", "Inspector_Tooltip_option_switch_project_nmeta", IsLocalised = false)]
		public string option_switch_project_nmeta
		{
			get { return objectModel.option_switch_project_nmeta; }
			// A write made while the model is locked is dropped silently, with no exception or
			// return value, so a caller that must know whether it took effect has to check the
			// model's locked flag first.
			set { if (objectModel.locked == false) { objectModel.option_switch_project_nmeta = value; } }
		}

		[Inspectable("option_switch_enable_nex_libraries", "Inspector_Tooltip_option_switch_enable_nex_libraries", IsLocalised = false)]
		public bool option_switch_enable_nex_libraries
		{
			get { return objectModel.option_switch_enable_nex_libraries; }
			set { if (objectModel.locked == false) { objectModel.option_switch_enable_nex_libraries = value; } }
		}

		[Inspectable("option_switch_interpolate_pixels", "Inspector_Tooltip_option_switch_interpolate_pixels", IsLocalised = false)]
		public bool option_switch_interpolate_pixels
		{
			get { return objectModel.option_switch_interpolate_pixels; }
			set { if (objectModel.locked == false) { objectModel.option_switch_interpolate_pixels = value; } }
		}

		[Inspectable("option_switch_scale", "Inspector_Tooltip_option_switch_scale", IsLocalised = false)]
		public int option_switch_scale
		{
			get { return objectModel.option_switch_scale; }
			// The value is passed on unchecked, so zero or a negative number reaches the model as
			// given.
			set { if (objectModel.locked == false) { objectModel.option_switch_scale = value; } }
		}

		[Inspectable("option_switch_texture_page", "Inspector_Tooltip_option_switch_texture_page", IsLocalised = false)]
		public string option_switch_texture_page
		{
			get { return objectModel.option_switch_texture_page; }
			// A null string is passed through unchanged, so the model receives null.
			set { if (objectModel.locked == false) { objectModel.option_switch_texture_page = value; } }
		}

		[Inspectable("option_switch_check_nsp_publish_errors", "Inspector_Tooltip_option_switch_check_nsp_publish_errors", IsLocalised = false)]
		public bool option_switch_check_nsp_publish_errors
		{
			get { return objectModel.option_switch_check_nsp_publish_errors; }
			set { if (objectModel.locked == false) { objectModel.option_switch_check_nsp_publish_errors = value; } }
		}

		[Inspectable("option_switch_enable_fileaccess_checking", "Inspector_Tooltip_option_switch_enable_fileaccess_checking", IsLocalised = false)]
		public bool option_switch_enable_fileaccess_checking
		{
			get { return objectModel.option_switch_enable_fileaccess_checking; }
			set { if (objectModel.locked == false) { objectModel.option_switch_enable_fileaccess_checking = value; } }
		}

		[Inspectable("option_switch_allow_debug_output", "Inspector_Tooltip_option_switch_allow_debug_output", IsLocalised = false)]
		public bool option_switch_allow_debug_output
		{
			get { return objectModel.option_switch_allow_debug_output; }
			set { if (objectModel.locked == false) { objectModel.option_switch_allow_debug_output = value; } }
		}

		[Inspectable("option_switch_splash_screen", "Inspector_Tooltip_option_switch_splash_screen", IsLocalised = false)]
		public string option_switch_splash_screen
		{
			get { return objectModel.option_switch_splash_screen; }
			set { if (objectModel.locked == false) { objectModel.option_switch_splash_screen = value; } }
		}

		[Inspectable("option_switch_use_splash", "Inspector_Tooltip_option_switch_use_splash", IsLocalised = false)]
		public bool option_switch_use_splash
		{
			get { return objectModel.option_switch_use_splash; }
			set { if (objectModel.locked == false) { objectModel.option_switch_use_splash = value; } }
		}

		public GMSwitchOptions_Controller(GMSwitchOptions_Model _model) : base(_model)
		{
		}

		/// <summary>
		/// Hides the base Clone with a typed result; the explicit cast throws InvalidCastException
		/// if base.Clone returns another type.
		/// </summary>
		public new GMSwitchOptions_Controller Clone()
		{
			return (GMSwitchOptions_Controller)base.Clone();
		}
	}
}
