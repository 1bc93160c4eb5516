using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.Resources
{

  /// <summary>
  /// - getValue() returns the current value at a key on the timeline, its a string.
  /// \brief A string value  for the string track param type.
  /// 
  /// </summary>
  /// <see cref="T:SolbeTec.Resources.GMParameterTrackAdapter"/>
  public class GMStringTrackAdapter : GMParameterTrackAdapter
  {
    /// <summary>
    /// The key value used when there is no existing keyframe.
    /// 
    /// </summary>
    protected override object defaultKeyValue => string.Empty;

    /// <summary>
    /// A string track steps: the value comes from the keyframe at or before _key and is never
    /// blended.
    /// </summary>
    public override object getValue(int _channel, float _key, float _length, object _default)
    {
      IKeyframe thisOrPreviousKeyframe = getThisOrPreviousKeyframe(_key);
      // The default is returned when there is no earlier keyframe or when that keyframe lacks this
      // channel. The cast assumes channel values are StringKeyframes.
      return thisOrPreviousKeyframe == null || !thisOrPreviousKeyframe.HasChannel(_channel) ? _default : ((StringKeyframe) thisOrPreviousKeyframe.GetValue(_channel)).String;
    }

    public override Type getSupportedKeyframeType()
    {
      return typeof (StringKeyframe);
    }

    /// <summary>
    /// Returns the keyframe store.
    /// 
    /// </summary>
    /// <returns>The keyframe store.</returns>
    public override IKeyframeStore getKeyframeStore() => (Resource as GMStringTrack).keyframes;

    /// <summary>
    /// The store must be a KeyframeStore&lt;StringKeyframe&gt;, otherwise the cast throws.
    /// </summary>
    public override void setKeyframeStore(IKeyframeStore _store) => (Resource as GMStringTrack).keyframes = (KeyframeStore<StringKeyframe>) _store;

    public override IKeyframeStore createEmptyKeyframeStore() => (IKeyframeStore) new KeyframeStore<StringKeyframe>();

    /// <summary>
    /// Get the sequence dope sheet key.
    /// This get the sequence dope sheet expcetion widget
    /// \brief Get the dopesheet key.
    /// 
    /// </summary>
    /// <returns>The sequence dope sheet key.</returns>
    /// <param name="dopesheet">The sequence dope sheet</param>
    /// <param name="keyframe">The keyframe</param>
    /// <see cref="T:SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet"/>
    /// <see cref="T:SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey"/>
    public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
    {
      return new SequenceDopeSheetKey(dopesheet, Resource as GMStringTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
      {
        StyleName = "dope_sheet_key_string"
      };
    }

    /// <summary>
    /// Get the dope sheets.
    /// This gets the dopesheet canvas item.
    /// \brief Get the dope sheet track.
    /// 
    /// </summary>
    /// <returns>The dope sheet track.</returns>
    /// <param name="_trackPanel">The dope sheet track panel.</param>
    /// <param name="_model">The dope sheet model.</param>
    public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model) => new DopeSheetTrack(_trackPanel, _model)
    {
      StyleName = "dope_sheet_track_param_string"
    };

    public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(
      SequenceDopeSheet _dopesheet,
      SequenceTrackModel _track)
    {
      return new SequenceDopeSheetHierarchyItem(_track, _dopesheet)
      {
        StyleName = "sequence_dope_sheet_hierarchy_item_param_string"
      };
    }

    /// <summary>
    /// Each call creates a new dialog.
    /// </summary>
    public override IKeyframeValueDialog getKeyframeValueDialog()
    {
      return (IKeyframeValueDialog) new StringValueDialog("ShowValueDialog_PString");
    }

    public GMStringTrackAdapter(ResourceBase _res)
      : base(_res)
    {
    }
  }
}
