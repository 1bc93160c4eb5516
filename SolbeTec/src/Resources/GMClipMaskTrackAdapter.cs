/*
 * Adapts a clip-mask track for the sequence editor. The track holds a mask child track and a
 * subject child track, and this adapter builds those default children and looks them up by name.
 * It also supplies the canvas item, dope-sheet key, dope-sheet track, hierarchy item and preview
 * icon that the editor shows for the track.
 */
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.Resources
{
    public class GMClipMaskTrackAdapter : GMTrackAdapter
    {
        public override bool allowChildren => false;
        public override bool hasCanvasElement => true;
        /// <summary>
        /// The canvas element stays inactive until child tracks named "mask" and "subject" are both
        /// found, so a track missing either one draws nothing on the canvas.
        /// </summary>
        public override bool isCanvasElementActive => getSubjectTrack() != null && getMaskTrack() != null;
        public override bool isCanvasElementPersistent => true;
        public override eTrackBackgroundResize backgroundMode => eTrackBackgroundResize.ChildKeys;


        /// <summary>
        /// Replaces any existing child list with a new mask track followed by a new subject track,
        /// so earlier children are dropped.
        /// </summary>
        public void setDefaultTracks()
        {
            ((GMClipMaskTrack)Resource).tracks = new ResourceList<GMBaseTrack>()
            {
                new GMClipMask_Mask(),
                new GMClipMask_Subject()
            };
        }

        public GMBaseTrack getMaskTrack()
        {
            return getTrackByName("mask");
        }
        public GMBaseTrack getSubjectTrack()
        {
            return getTrackByName("subject");
        }

        /// <summary>
        /// The keyframe argument is not used: one clipping-mask item is built from the whole track
        /// and its parent sequence.
        /// </summary>
        public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
        {
            return new CanvasClippingMask(canvas, Resource as GMClipMaskTrack, getParentSequence());
        }

        public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            return new SequenceDopeSheetKey(dopesheet, Resource as GMClipMaskTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
            {
                StyleName = "dope_sheet_key_clipping_mask"
            };
        }

        public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
        {
            return new DopeSheetTrack(_trackPanel, _model)
            {
                StyleName = "dope_sheet_track_clipmask"
            };
        }

        public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
        {
            return new SequenceDopeSheetHierarchyItem(_track, _dopesheet);
        }

        public override string getPreviewIcon()
        {
            return "[\"dope_sheet_icon_font\", \"ds_trackpanel_clippingmask\"]";
        }


        public GMClipMaskTrackAdapter(ResourceBase _res) : base(_res)
        {
            
        }
    }
}
