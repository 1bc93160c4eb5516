/*
 * Mirrors the settings controller for view-side access. Properties forward to the
 * GMRoomSettings_Model in m_pObject and drop writes while it is locked. Width and Height store a
 * value only after Validation.Validate accepts it under the declared range of 0 to Int32.MaxValue.
 * Unlike the controller, it carries no Inspectable attributes and has no view property.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

#pragma warning disable 168, 169, 414

namespace SolbeTec.MVCFormat
{
	public class GMRoomSettings_View : ViewBase
	{
		private GMRoomSettings_Model objectModel { get { return this.m_pObject as GMRoomSettings_Model; } }
		internal override Type ModelType { get { return typeof(GMRoomSettings_Model); } }

		public Type parentType { get { return typeof(ViewBase); } }
		/// <summary>
		/// Returns this same object typed as ViewBase; it is not the parentSettings link.
		/// </summary>
		public ViewBase parent { get { return this as ViewBase; } }

		public SolbeTec.MVCFormat.GMRoomSettings_View parentSettings { get { return objectModel.parentSettings; } set { if (!objectModel.locked) { objectModel.parentSettings = value; } } }
		public Boolean inheritRoomSettings { get { return objectModel.inheritRoomSettings; } set { if (!objectModel.locked) { objectModel.inheritRoomSettings = value; } } }

		[LocalisedRange(0, Int32.MaxValue, LocaliseErrorMessage = "Validate_Range")]
		public Int32 Width { get { return objectModel.Width; } set { if (!objectModel.locked) { if (Validation.Validate(value, GetType().GetProperty("Width"), m_pObject, true)) { objectModel.Width = value; } } } }

		[LocalisedRange(0, Int32.MaxValue, LocaliseErrorMessage = "Validate_Range")]
		public Int32 Height { get { return objectModel.Height; } set { if (!objectModel.locked) { if (Validation.Validate(value, GetType().GetProperty("Height"), m_pObject, true)) { objectModel.Height = value; } } } }

		public Boolean persistent { get { return objectModel.persistent; } set { if (!objectModel.locked) { objectModel.persistent = value; } } }






		public GMRoomSettings_View(GMRoomSettings_Model _model) : base(_model)
		{
		}

		public new GMRoomSettings_View Clone()
		{
			return (GMRoomSettings_View)base.Clone();
		}
	}
}
