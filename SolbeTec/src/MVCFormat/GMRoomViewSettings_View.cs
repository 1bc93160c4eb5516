/*
 * Gives view-side access to a GMRoomViewSettings_Model. The properties forward to the model in
 * m_pObject and skip writes while it is locked, leaving inheritance, events and undo to the
 * model's setters.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

#pragma warning disable 168, 169, 414

namespace SolbeTec.MVCFormat
{
	public class GMRoomViewSettings_View : ViewBase
	{
		private GMRoomViewSettings_Model objectModel { get { return this.m_pObject as GMRoomViewSettings_Model; } }
		internal override Type ModelType { get { return typeof(GMRoomViewSettings_Model); } }

		public Type parentType { get { return typeof(ViewBase); } }
		public ViewBase parent { get { return this as ViewBase; } }

		/// <summary>
		/// Views of other view-settings models act as parents. Assigning null while inheriting
		/// first copies the parent's values into this model.
		/// </summary>
		public SolbeTec.MVCFormat.GMRoomViewSettings_View parentSettings { get { return objectModel.parentSettings; } set { if (!objectModel.locked) { objectModel.parentSettings = value; } } }

		public Boolean inheritViewSettings { get { return objectModel.inheritViewSettings; } set { if (!objectModel.locked) { objectModel.inheritViewSettings = value; } } }

		/// <summary>
		/// Returns the parent's value while inheriting, so the value read here can change without
		/// any write to this model.
		/// </summary>
		public Boolean enableViews { get { return objectModel.enableViews; } set { if (!objectModel.locked) { objectModel.enableViews = value; } } }

		public Boolean clearViewBackground { get { return objectModel.clearViewBackground; } set { if (!objectModel.locked) { objectModel.clearViewBackground = value; } } }
		public Boolean clearDisplayBuffer { get { return objectModel.clearDisplayBuffer; } set { if (!objectModel.locked) { objectModel.clearDisplayBuffer = value; } } }






		public GMRoomViewSettings_View(GMRoomViewSettings_Model _model) : base(_model)
		{
		}

		public new GMRoomViewSettings_View Clone()
		{
			return (GMRoomViewSettings_View)base.Clone();
		}
	}
}
