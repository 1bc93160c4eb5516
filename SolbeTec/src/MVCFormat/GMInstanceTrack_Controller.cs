/*
 * Gives editing access to an instance track model. Getters read the model, and setters write only
 * while it is unlocked. Every keyframe-track call is forwarded untouched, so the model alone
 * decides the accepted keyframe type, owns the store and decides what the sequence canvas gets.
 * The only state held is the wrapped model, reached by casting m_pObject, which yields null for
 * any other model type.
 */
using SolbeTec.MVC.Sequences;
using System;

using SolbeTec;
using SolbeTec.MVC;

using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat { 
    [InspectableAttribute("GMInstanceTrack", null, 0x16D9ul, IsLocalised = false)]
	public class GMInstanceTrack_Controller : GMResourceTrack_Controller
    {
        private GMInstanceTrack_Model objectModel { get { return m_pObject as GMInstanceTrack_Model; } }
	    		internal override System.Type ModelType { get { return typeof(GMInstanceTrack_Model); } }
		
		/// <summary>
		/// Null when the object's view is not a GMInstanceTrack_View.
		/// </summary>
		public GMInstanceTrack_View view { get { return this.m_pObject.view as GMInstanceTrack_View; } }
		public System.Type parentType { get { return typeof(GMResourceTrack_Controller); } }
		public GMResourceTrack_Controller parent { get { return (GMResourceTrack_Controller)this; } }
				#region Properties
		[InspectableAttribute("hasCanvasElement", "Inspector_Tooltip_hasCanvasElement", 0x16F6ul, IsLocalised = false)]
		public bool hasCanvasElement {	get { return this.objectModel.hasCanvasElement;	}		set {
			// Checked here and again inside the model's setter; a locked model keeps its value and
			// the caller is not told.
			if(!objectModel.locked)
			{
				this.objectModel.hasCanvasElement = value;
			}
		}}		[InspectableAttribute("keyframes", "Inspector_Tooltip_keyframes", 0x1700ul, IsLocalised = false)]
		public SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe> keyframes {	get { return this.objectModel.keyframes;	}		set {
			// The model's own setter adds a deleted check on top of this lock check.
			if(!objectModel.locked)
			{
				this.objectModel.keyframes = value;
			}
		}}
		#endregion

		public GMInstanceTrack_Controller(GMInstanceTrack_Model _model) : base(_model)
        {

        }

        public GMInstanceTrack_Controller Clone()
        {
            return (GMInstanceTrack_Controller)base.Clone();
        }
				#region [Lemur.Sequences.IKeyframeTrack]
		/// <summary>
		/// True only for the keyframe type the model's supportsKeyframe matches exactly.
		/// </summary>
		public override bool supportsKeyframe(Type _keyframeType) 
		{
			return objectModel.supportsKeyframe( _keyframeType );
		}
		
		public override IKeyframeStore getKeyframeStore() 
		{
			return this.objectModel.getKeyframeStore();
		}
		
		public override IKeyframeStore createEmptyKeyframeStore() 
		{
			return this.objectModel.createEmptyKeyframeStore();
		}
		
		public override void setKeyframeStore(IKeyframeStore _store) 
		{
			this.objectModel.setKeyframeStore( _store );
		}
		
		/// <summary>
		/// The model answers null here and in getDopeSheetKey, so this track contributes no canvas
		/// item or dope-sheet key.
		/// </summary>
		public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, IKeyframe keyframe) 
		{
			return objectModel.getCanvasItem(canvas, keyframe);
		}
		
		public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return objectModel.getDopeSheetKey(dopesheet, keyframe);
		}
		#endregion
	}
}
