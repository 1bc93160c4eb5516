/*
 * Lets editing code read and change a sequence track model through a controller, whose keyframe
 * store holds GuidKeyframe entries; every property and keyframe method goes to the wrapped model
 * cast from m_pObject, and the controller keeps no state of its own. Property setters drop the
 * write when the model reports locked. The model's own setters also refuse writes once it is
 * locked or deleted, then raise a change notice.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	using Sequences = SolbeTec.MVC.Sequences;
	[Inspectable("GMSequenceTrack", null, 6649, IsLocalised = false)]
	public class GMSequenceTrack_Controller : GMResourceTrack_Controller
	{
		public GMSequenceTrack_Controller(GMSequenceTrack_Model _model)
			: base(_model)
		{
		}
		/// <summary>
		/// Yields null if the wrapped object is not a GMSequenceTrack_Model, and then every member
		/// below that dereferences it throws.
		/// </summary>
		private GMSequenceTrack_Model objectModel
		{
			get
			{
				return this.m_pObject as GMSequenceTrack_Model;
			}
		}
		internal override Type ModelType
		{
			get
			{
				return typeof(GMSequenceTrack_Model);
			}
		}
		public GMSequenceTrack_View view
		{
			get
			{
				return this.m_pObject.view as GMSequenceTrack_View;
			}
		}
		public Type parentType { get { return typeof(GMResourceTrack_Controller); } }
		/// <summary>
		/// Returns this same instance typed as the base controller.
		/// </summary>
		public GMResourceTrack_Controller parent { get { return this; } }
		[Inspectable("hasCanvasElement", "Inspector_Tooltip_hasCanvasElement", 6678, IsLocalised = false)]
		public bool hasCanvasElement
		{
			get { return objectModel.hasCanvasElement; }
			// On a locked model this is a silent no-op; reads still return true because the
			// model's getter ignores its field.
			set
			{
				if (objectModel.locked) return;
				objectModel.hasCanvasElement = value;
			}
		}
		[Inspectable("keyframes", "Inspector_Tooltip_keyframes", 6688, IsLocalised = false)]
		public Sequences.KeyframeStore<Sequences.GuidKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
			set
			{
				// Replaces the whole store reference rather than merging entries into the existing
				// one.
				if (objectModel.locked) return;
				objectModel.keyframes = value;
			}
		}
		public GMSequenceTrack_Controller Clone()
		{
			return (GMSequenceTrack_Controller) base.Clone();
		}
		public override bool supportsKeyframe(Type _keyframeType)
		{
			return this.objectModel.supportsKeyframe(_keyframeType);
		}
		public override SolbeTec.MVC.Sequences.IKeyframeStore getKeyframeStore()
		{
			return this.objectModel.getKeyframeStore();
		}
		public override SolbeTec.MVC.Sequences.IKeyframeStore createEmptyKeyframeStore()
		{
			return this.objectModel.createEmptyKeyframeStore();
		}
		public override void setKeyframeStore(SolbeTec.MVC.Sequences.IKeyframeStore _store)
		{
			this.objectModel.setKeyframeStore(_store);
		}
		public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe)
		{
			// The sequence model returns null here for every keyframe.
			return this.objectModel.getCanvasItem(canvas, keyframe);
		}
		public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe)
		{
			return this.objectModel.getDopeSheetKey(dopesheet, keyframe);
		}
	}
}
