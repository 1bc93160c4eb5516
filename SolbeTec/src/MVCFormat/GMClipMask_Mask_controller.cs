/*
 * Exposes the mask track model's two canvas flags to the inspector and forwards sequence-canvas
 * and dope-sheet requests to the model.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMClipMask_Mask", null, IsLocalised = false)]
	public class GMClipMask_Mask_Controller : GMGroupTrack_Controller
	{
		/// <summary>
		/// Cast with as; if the controlled object is not a mask model this is null and every member
		/// below throws on access.
		/// </summary>
		GMClipMask_Mask_Model objectModel { get { return m_pObject as GMClipMask_Mask_Model; } }
		override internal Type ModelType { get { return typeof(GMClipMask_Mask_Model); } }
		new public GMClipMask_Mask_View view { get { return m_pObject.view as GMClipMask_Mask_View; } }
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
			set { if (!objectModel.locked) { objectModel.isCanvasElementPersistent = value; } }
		}

		public GMClipMask_Mask_Controller(GMClipMask_Mask_Model _model) : base(_model) { }
		new public GMClipMask_Mask_Controller Clone() { return (GMClipMask_Mask_Controller)base.Clone(); }

		#region Sequencing
		/// <summary>
		/// Both delegations end in the model methods, which return null.
		/// </summary>
		public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe) { return objectModel.getCanvasItem(canvas, keyframe); }
		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe) { return objectModel.getDopeSheetKey(dopesheet, keyframe); }
		#endregion
	}

}
