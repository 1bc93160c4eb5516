/*
 * Read-only view over a subject track model, surfacing its two canvas flags, which read as true
 * because the model getters are fixed.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	public class GMClipMask_Subject_View : GMGroupTrack_View
	{
		/// <summary>
		/// Null when the viewed object is not a subject model, in which case both flag getters
		/// throw.
		/// </summary>
		GMClipMask_Subject_Model objectModel { get { return m_pObject as GMClipMask_Subject_Model; } }
		override internal Type ModelType { get { return typeof(GMClipMask_Subject_Model); } }
		public Type parentType { get { return typeof(GMGroupTrack_View); } }
		public new GMGroupTrack_View parent { get { return this; } }

		public bool hasCanvasElement { get { return objectModel.hasCanvasElement; } }
		public bool isCanvasElementPersistent { get { return objectModel.isCanvasElementPersistent; } }

		public GMClipMask_Subject_View(GMClipMask_Subject_Model _model) : base(_model) { }
		new public GMClipMask_Subject_View Clone() { return (GMClipMask_Subject_View)base.Clone(); }
	}

}
