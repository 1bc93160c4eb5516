/*
 * Exposes the subject track model's two canvas flags to the inspector and forwards sequence-canvas
 * and dope-sheet requests to the model.
 */
using IKeyframeStore = SolbeTec.MVC.Sequences.IKeyframeStore;
using IKeyframe = SolbeTec.MVC.Sequences.IKeyframe;
using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMClipMask_Subject", null, IsLocalised = false)]
	public class GMClipMask_Subject_Controller : GMGroupTrack_Controller
	{
		/// <summary>
		/// Cast with as; if the controlled object is not a subject model this is null and every
		/// member below throws on access.
		/// </summary>
		GMClipMask_Subject_Model objectModel { get { return m_pObject as GMClipMask_Subject_Model; } }
		override internal Type ModelType { get { return typeof(GMClipMask_Subject_Model); } }
		new public GMClipMask_Subject_View view { get { return m_pObject.view as GMClipMask_Subject_View; } }
		public Type parentType { get { return typeof(GMGroupTrack_Controller); } }
		/// <summary>
		/// Returns the controller itself typed as the base controller.
		/// </summary>
		public new GMGroupTrack_Controller parent { get { return this; } }

		[Inspectable("hasCanvasElement", "Inspector_Tooltip_hasCanvasElement", IsLocalised = false)]
		public bool hasCanvasElement
		{ 
			get { return objectModel.hasCanvasElement; }
			// Checks locked before the model setter repeats its own locked and deleted check;
			// reads always yield true because the model getter is fixed.
			set { if (!objectModel.locked) { objectModel.hasCanvasElement = value; } }
		}
		[Inspectable("isCanvasElementPersistent", "Inspector_Tooltip_isCanvasElementPersistent", IsLocalised = false)]
		public bool isCanvasElementPersistent
		{ 
			get { return objectModel.isCanvasElementPersistent; }
			// Same guard as hasCanvasElement; only false can change the stored field.
			set { if (!objectModel.locked) { objectModel.isCanvasElementPersistent = value; } }
		}

		public GMClipMask_Subject_Controller(GMClipMask_Subject_Model _model) : base(_model) { }
		new public GMClipMask_Subject_Controller Clone() { return (GMClipMask_Subject_Controller)base.Clone(); }

		#region Sequencing
		/// <summary>
		/// Both delegations end in the model methods, which return null.
		/// </summary>
		public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe) { return objectModel.getCanvasItem(canvas, keyframe); }
		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe) { return objectModel.getDopeSheetKey(dopesheet, keyframe); }
		#endregion
	}

}
