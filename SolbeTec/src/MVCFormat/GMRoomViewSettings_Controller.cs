/*
 * Presents a room view-settings model to the inspector. Each Inspectable property reads from and
 * writes to the GMRoomViewSettings_Model in m_pObject, and writes are dropped while the model is
 * locked. Inheritance, undo and change events all come from the model's own setters. So writing a
 * value here to enableViews, clearViewBackground or clearDisplayBuffer that differs from the
 * current one also ends inheritance from parentSettings.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;

#pragma warning disable 168, 169, 414

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMRoomViewSettings", null, 3645, IsLocalised = false)]
	public class GMRoomViewSettings_Controller : ControllerBase
	{
		private GMRoomViewSettings_Model objectModel { get { return this.m_pObject as GMRoomViewSettings_Model; } }
		internal override Type ModelType { get { return typeof(GMRoomViewSettings_Model); } }
		/// <summary>
		/// Casts the model's view with as, which gives null if it is not a GMRoomViewSettings_View.
		/// </summary>
		public new GMRoomViewSettings_View view { get { return this.m_pObject.view as GMRoomViewSettings_View; } }

		public Type parentType { get { return typeof(ControllerBase); } }
		public ControllerBase parent { get { return this as ControllerBase; } }

		[Inspectable("parentSettings", "Inspector_Tooltip_parentSettings", 3674, IsLocalised = false)]
		public SolbeTec.MVCFormat.GMRoomViewSettings_View parentSettings { get { return objectModel.parentSettings; } set { if (!objectModel.locked) { objectModel.parentSettings = value; } } }

		[Inspectable("inheritViewSettings", "Inspector_Tooltip_inheritViewSettings", 3684, IsLocalised = false)]
		public Boolean inheritViewSettings { get { return objectModel.inheritViewSettings; } set { if (!objectModel.locked) { objectModel.inheritViewSettings = value; } } }

		[Inspectable("enableViews", "Inspector_Tooltip_enableViews", 3694, IsLocalised = false)]
		public Boolean enableViews { get { return objectModel.enableViews; } set { if (!objectModel.locked) { objectModel.enableViews = value; } } }

		[Inspectable("clearViewBackground", "Inspector_Tooltip_clearViewBackground", 3704, IsLocalised = false)]
		public Boolean clearViewBackground { get { return objectModel.clearViewBackground; } set { if (!objectModel.locked) { objectModel.clearViewBackground = value; } } }

		[Inspectable("clearDisplayBuffer", "Inspector_Tooltip_clearDisplayBuffer", 3714, IsLocalised = false)]
		public Boolean clearDisplayBuffer { get { return objectModel.clearDisplayBuffer; } set { if (!objectModel.locked) { objectModel.clearDisplayBuffer = value; } } }




		public GMRoomViewSettings_Controller(GMRoomViewSettings_Model _model) : base(_model)
		{
		}

		public new GMRoomViewSettings_Controller Clone()
		{
			// The cast throws InvalidCastException if base.Clone returns an object of another
			// type.
			return (GMRoomViewSettings_Controller)base.Clone();
		}
	}
}
