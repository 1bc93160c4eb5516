/*
 * Read-only view over a mask track model, surfacing its two canvas flags, which read as true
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
	public class GMClipMask_Mask_View : GMGroupTrack_View
	{
		/// <summary>
		/// Null when the viewed object is not a mask model, in which case both flag getters throw.
		/// </summary>
		GMClipMask_Mask_Model objectModel { get { return m_pObject as GMClipMask_Mask_Model; } }
		override internal Type ModelType { get { return typeof(GMClipMask_Mask_Model); } }
		public Type parentType { get { return typeof(GMGroupTrack_View); } }
		public new GMGroupTrack_View parent { get { return this; } }

		public bool hasCanvasElement { get { return objectModel.hasCanvasElement; } }
		public bool isCanvasElementPersistent { get { return objectModel.isCanvasElementPersistent; } }

		public GMClipMask_Mask_View(GMClipMask_Mask_Model _model) : base(_model) { }
		new public GMClipMask_Mask_View Clone() { return (GMClipMask_Mask_View)base.Clone(); }
	}

}
