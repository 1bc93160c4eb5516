/*
 * Exposes a room-settings model to the inspector as a controller. Every property reads from the
 * GMRoomSettings_Model held in m_pObject and writes back to it, and skips the write while the
 * model is locked. Width and Height also pass the value, with this type's PropertyInfo, to
 * Validation.Validate and store it only when that returns true. Their declared range is 0 to
 * Int32.MaxValue.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;

#pragma warning disable 168, 169, 414

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMRoomSettings", null, 3045, IsLocalised = false)]
	public class GMRoomSettings_Controller : ControllerBase
	{
		/// <summary>
		/// The cast uses as, so it yields null if m_pObject holds another model type, and every
		/// property access would then throw NullReferenceException.
		/// </summary>
		private GMRoomSettings_Model objectModel { get { return this.m_pObject as GMRoomSettings_Model; } }
		internal override Type ModelType { get { return typeof(GMRoomSettings_Model); } }
		public new GMRoomSettings_View view { get { return this.m_pObject.view as GMRoomSettings_View; } }

		/// <summary>
		/// Describes the base class, not the parentSettings link.
		/// </summary>
		public Type parentType { get { return typeof(ControllerBase); } }
		public ControllerBase parent { get { return this as ControllerBase; } }

		[Inspectable("parentSettings", "Inspector_Tooltip_parentSettings", 3074, IsLocalised = false)]
		public SolbeTec.MVCFormat.GMRoomSettings_View parentSettings { get { return objectModel.parentSettings; } set { if (!objectModel.locked) { objectModel.parentSettings = value; } } }

		[Inspectable("inheritRoomSettings", "Inspector_Tooltip_inheritRoomSettings", 3084, IsLocalised = false)]
		public Boolean inheritRoomSettings { get { return objectModel.inheritRoomSettings; } set { if (!objectModel.locked) { objectModel.inheritRoomSettings = value; } } }

		[Inspectable("Width", "Inspector_Tooltip_Width", 3095, IsLocalised = false)]
		[LocalisedRange(0, Int32.MaxValue, LocaliseErrorMessage = "Validate_Range")]
		public Int32 Width { get { return objectModel.Width; } set { if (!objectModel.locked) { if (Validation.Validate(value, GetType().GetProperty("Width"), m_pObject, true)) { objectModel.Width = value; } } } }

		[Inspectable("Height", "Inspector_Tooltip_Height", 3106, IsLocalised = false)]
		[LocalisedRange(0, Int32.MaxValue, LocaliseErrorMessage = "Validate_Range")]
		public Int32 Height { get { return objectModel.Height; } set { if (!objectModel.locked) { if (Validation.Validate(value, GetType().GetProperty("Height"), m_pObject, true)) { objectModel.Height = value; } } } }

		[Inspectable("persistent", "Inspector_Tooltip_persistent", 3116, IsLocalised = false)]
		public Boolean persistent { get { return objectModel.persistent; } set { if (!objectModel.locked) { objectModel.persistent = value; } } }




		public GMRoomSettings_Controller(GMRoomSettings_Model _model) : base(_model)
		{
		}

		public new GMRoomSettings_Controller Clone()
		{
			// The cast throws InvalidCastException if base.Clone returns an object of another
			// type.
			return (GMRoomSettings_Controller)base.Clone();
		}
	}
}
