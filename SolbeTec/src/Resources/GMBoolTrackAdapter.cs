#region Using statements
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using Dope_Sheet = SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
#endregion

namespace SolbeTec.Resources
{
    /// <summary>
    /// Adapter for on/off tracks; values are stepped and never blended.
    /// </summary>
    public class GMBoolTrackAdapter : GMParameterTrackAdapter
    {
        #region Properties
        protected override object defaultKeyValue { get { return false; } }
        #endregion

        #region Public Functions
        /// <summary>
        /// Attempt to evaluate the value at the given time on the given channel
        /// </summary>
        /// <param name="_channel">channel to evaluate on</param>
        /// <param name="_key">key to evaluate at</param>
        /// <param name="_length">length of the sequence being evaluated</param>
        /// <param name="_default">value to return if there is no keyframe at the given key</param>
        /// <returns>the value, or the default value if no keyframes at or before the given key</returns>
        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            // A bool holds the value of the last key at or before the time, so keys after _key are
            // never looked at.
            IKeyframe previousKeyframe = getThisOrPreviousKeyframe(_key);

            // If there is no earlier key, or that key lacks this channel, the caller's default is
            // returned rather than defaultKeyValue.
            if (previousKeyframe == null)
                return _default;

            if (previousKeyframe.HasChannel(_channel) == false)
                return _default;

            return ((BoolKeyframe)previousKeyframe.GetValue(_channel)).Value;
        }

        public override Type getSupportedKeyframeType()
        {
            return typeof(BoolKeyframe);
        }

        /// <summary>
        /// get the keyframe store
        /// </summary>
        public override IKeyframeStore getKeyframeStore()
        {
            return (this.Resource as GMBoolTrack).keyframes;
        }

        /// <summary>
        /// set the keyframe store
        /// </summary>
        public override void setKeyframeStore(IKeyframeStore _store)
        {
            (this.Resource as GMBoolTrack).keyframes = (KeyframeStore<BoolKeyframe>)_store;
        }

        public override IKeyframeStore createEmptyKeyframeStore()
        {
            return new KeyframeStore<BoolKeyframe>();
        }

        public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            return new SequenceDopeSheetKey(dopesheet, this.Resource as GMBoolTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe) { StyleName = "dope_sheet_key_bool" };
        }

        public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
        {
            return new DopeSheetTrack(_trackPanel, _model) { StyleName = "dope_sheet_track_param_bool" };
        }

        public override Dope_Sheet.SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
        {
            return new Dope_Sheet.SequenceDopeSheetHierarchyItem(_track, _dopesheet) { StyleName = "sequence_dope_sheet_hierarchy_item_param_bool" };
        }

        public override IKeyframeValueDialog getKeyframeValueDialog()
        {
            return new BoolValueDialog("ShowValueDialog_PBool");
        }
        #endregion

        public GMBoolTrackAdapter(ResourceBase _res)
            : base(_res)
        {
        }
    } //GMBoolTrackAdapter
}
