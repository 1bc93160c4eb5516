/*
 * Adapts a group track for the sequence editor by giving it a persistent canvas element. It
 * supplies the canvas item, dope-sheet key, dope-sheet track, hierarchy item and preview icon
 * drawn for groups.
 */
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.Resources
{
    public class GMGroupTrackAdapter : GMTrackAdapter
    {
        public override bool hasCanvasElement => true;
        public override bool isCanvasElementPersistent => true;
        public override eTrackBackgroundResize backgroundMode => eTrackBackgroundResize.ChildKeys;


        /// <summary>
        /// Builds one canvas group from the whole track and its parent sequence, and the keyframe
        /// argument is not read.
        /// </summary>
        public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
        {
            return new CanvasGroup(canvas, Resource as GMGroupTrack, getParentSequence());
        }

        public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            // The key takes the keyframe's position, stretch and length, and its style name
            // selects the group look in the dope sheet.
            return new SequenceDopeSheetKey(dopesheet, Resource as GMGroupTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
            {
                StyleName = "dope_sheet_key_group"
            };
        }


        public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
        {
            return new DopeSheetTrack(_trackPanel, _model)
            {
                StyleName = "dope_sheet_track_group"
            };
        }

        public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
        {
            return new SequenceDopeSheetHierarchyItem(_track, _dopesheet);
        }

        public override string getPreviewIcon()
        {
            // Returns a JSON-style array of two strings, the icon font and its entry.
            return "[\"dope_sheet_icon_font\", \"ds_trackpanel_newgroup\"]";
        }


        public GMGroupTrackAdapter(ResourceBase _res) : base(_res)
        {
            
        }
    }
}
