using System;
using System.Linq;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Plugins;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using static SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Track adapter for asset tracks: every keyframe is an AssetKeyframe, and the track's value at
    /// a time is the Id of the asset held by the governing key.
    /// </summary>
    public class GMAssetTrackAdapter : GMParameterTrackAdapter
    {
        /// <summary>
        /// Get the background resize behaviour.
        /// </summary>
        public override eTrackBackgroundResize backgroundMode
        {
            get { return eTrackBackgroundResize.Keys; }
        }

        /// <summary>
        /// Get the channel value for the keyframe affected by the specified key time.
        /// </summary>
        /// <param name="_channel">Channel to get value from.</param>
        /// <param name="_key">The key time</param>
        /// <param name="_length">Total sequence length</param>
        /// <param name="_default">The default value if Keyframe doesn't have the specified channel.</param>
        /// <returns>The channel value.</returns>
        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            // Asset values are not interpolated, so the key at or before the requested time
            // decides the value until the next key.
            IKeyframe keyframe = getThisOrPreviousKeyframe(_key);

            // Before the first key there is nothing to hold, so the caller's default is used.
            if (keyframe == null)
                return _default;

            // A key may omit a channel; the caller's default covers that case.
            if (!keyframe.HasChannel(_channel))
                return _default;

            // The cast throws if the channel holds anything but an AssetKeyframe; the store from
            // createEmptyKeyframeStore only holds that type.
            AssetKeyframe gm_keyframe = (AssetKeyframe)keyframe.GetValue(_channel);
            // The asset Id is returned, not the keyframe, so callers compare and store ids rather
            // than keyframe objects.
            return gm_keyframe.Id;
        }

        /// <summary>
        /// Get the Keyframe type this track will support.
        /// </summary>
        /// <returns>The Keyframe Type, must be a GMKeyframeBase derived type.</returns>
        public override Type getSupportedKeyframeType()
        {
            return typeof(AssetKeyframe);
        }

        /// <summary>
        /// Get the Keyframe Store.
        /// </summary>
        /// <returns>IKeyframeStore interface of the Keyframe Store.</returns>
        public override IKeyframeStore getKeyframeStore()
        {
            // Assumes the referenced resource is a GMAssetTrack; any other resource type gives a
            // null reference here.
            return (Resource as GMAssetTrack).keyframes;
        }

        /// <summary>
        /// Create an empty Keyframe Store.
        /// </summary>
        /// <returns>IKeyframeStore interface of the Keyframe Store.</returns>
        public override IKeyframeStore createEmptyKeyframeStore()
        {
            // Must match the type from getSupportedKeyframeType, or getValue's cast would fail on
            // keys added later.
            return new KeyframeStore<AssetKeyframe>();
        }

        /// <summary>
        /// Get SequenceDopeSheetKey for this track type.
        /// </summary>
        /// <param name="dopesheet">DopsSheet to create the key in.</param>
        /// <param name="keyframe">Keyframe to attach this key to.</param>
        /// <returns>SequenceDopeSheetKey to show the Keyframe in the Sequence DopeSheet Editor</returns>
        public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            // The key's position, stretch and length come from the keyframe at creation and are
            // not updated later by this method.
            SequenceDopeSheetKey key = new SequenceDopeSheetKey(dopesheet, Resource as GMAssetTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe);
            key.StyleName = "dope_sheet_key_guid";
            return key;
        }

        /// <summary>
        /// Get DopeSheetTrack for this track type.
        /// </summary>
        /// <param name="_trackPanel">TrackPanel to create the track in.</param>
        /// <param name="_model">Track Model to attach this track to.</param>
        /// <returns>DopeSheetTrack to represent the Track in the Sequence DopeSheet Editor</returns>
        public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
        {
            DopeSheetTrack track = new DopeSheetTrack(_trackPanel, _model);
            track.StyleName = "dope_sheet_track_asset";
            return track;
        }

        /// <summary>
        /// Get SequenceDopeSheetHierarchyItem for this track type.
        /// </summary>
        /// <param name="_dopesheet">DopsSheet to create the item in.</param>
        /// <param name="_track">Track to attach this item to.</param>
        /// <returns>SequenceDopeSheetHierarchyItem to represent the Track in the Hierarchy in the Sequence DopeSheet Editor</returns>
        public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
        {
            SequenceDopeSheetHierarchyItem track_item = new SequenceDopeSheetHierarchyItem(_track, _dopesheet);
            track_item.StyleName = "sequence_dope_sheet_hierarchy_item_param_asset";
            return track_item;
        }

        /// <summary>
        /// Get a dialog to set the keyframe value.
        /// </summary>
        /// <returns>An instance of a dialog to set the keyframe value</returns>
        public override IKeyframeValueDialog getKeyframeValueDialog()
        {
            return new AssetValueDialog("ShowValueDialog_Guid");
        }

        /// <summary>
        /// The id must refer to a GMAssetTrack, since getKeyframeStore and getSequenceDopeSheetKey
        /// cast its resource to that type.
        /// </summary>
        public GMAssetTrackAdapter(ResourceBase _res) : base(_res)
        {
        }
    }
}
