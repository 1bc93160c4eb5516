using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.Resources
{

  /// <summary>
  /// A value for tracks of asset types.
  /// \brief Define the metadata for resource tracks.
  /// 
  /// </summary>
  public class GMAudioTrackAdapter : GMResourceTrackAdapter
  {
    public override bool hasCanvasElement => true;

    /// <summary>
    /// Gets its canvas item, where they interact on a stage.
    /// 
    /// </summary>
    /// <returns>The canvas item.</returns>
    /// <param name="canvas">The canvas for the sequence.</param>
    /// <param name="keyframe">The keyframe.</param>
    public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
    {
      // The cast assumes the keyframe belongs to this audio track's store.
      return (CanvasItem) new CanvasSound(canvas, Resource as GMAudioTrack, (Keyframe<AudioKeyframe>) keyframe, getParentSequence());
    }

    /// <summary>
    /// Gets the dope sheet key for a keyframe.
    /// </summary>
    /// <returns>The dope sheet key.</returns>
    /// <param name="dopesheet">The sequence dope sheet.</param>
    /// <param name="keyframe">The keyframe data</param>
    /// <see cref="N:SolbeTec.GUI.Gadgets.Sequences"/>
    public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
    {
      // Audio keys take their colour from the track.
      return new SequenceDopeSheetKey(dopesheet, Resource as GMAudioTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
      {
        StyleName = "dope_sheet_key_sound",
        InheritTrackColour = true
      };
    }

    /// <summary>
    /// Gets the dope sheet track.
    /// </summary>
    /// <returns>The dope sheet track.</returns>
    /// <param name="_trackPanel">The dope sheet track panel.</param>
    /// <param name="_model">The dope sheet model.</param>
    /// <see cref="N:SolbeTec.GUI.Gadgets.Sequences"/>
    public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
    {
      return new DopeSheetTrack(_trackPanel, _model)
      {
        StyleName = "dope_sheet_track_audio"
      };
    }

    public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(
      SequenceDopeSheet _dopesheet,
      SequenceTrackModel _track)
    {
      return new SequenceDopeSheetHierarchyItem(_track, _dopesheet)
      {
        StyleName = "sequence_dope_sheet_hierarchy_item_resource"
      };
    }

    public override IKeyframeValueDialog getKeyframeValueDialog()
    {
      return (IKeyframeValueDialog) new AudioValueDialog("ShowValueDialog_RAudio");
    }

    public override Type getSupportedKeyframeType()
    {
      return typeof (AudioKeyframe);
    }

    /// <summary>
    /// Returns the keyframe store.
    /// 
    /// </summary>
    /// <returns>The keyframe store.</returns>
    public override IKeyframeStore getKeyframeStore() => (Resource as GMAudioTrack).keyframes;

    public override IKeyframeStore createEmptyKeyframeStore() => (IKeyframeStore) new KeyframeStore<AudioKeyframe>();

    /// <summary>
    /// Replacing the store also refreshes TrackAsset from the new keyframes' default resource, so
    /// the two stay in step.
    /// </summary>
    public override void setKeyframeStore(IKeyframeStore _store)
    {
      GMAudioTrack resource = Resource as GMAudioTrack;
      resource.keyframes = (KeyframeStore<AudioKeyframe>) _store;
      TrackAsset = getDefaultResource();
    }

    /// <summary>
    /// Gets the preview icon for the track. This does not include canvas icons. Ie. The little flag icon in a value track.
    /// 
    /// </summary>
    /// <returns>The preview icon.</returns>
    public override string getPreviewIcon()
    {
      // With no default sound, the generic sound icon is used, preferring the font icon over the
      // image path.
      ResourceBase defaultResource = getDefaultResource();
      if (defaultResource != null && defaultResource != null)
        return defaultResource.adapter<IDEResourceAdapter>().iconPath;
      IDEAssetData data = IDEAssetData.GetData(typeof (GMSound).Name);
      return data != null ? data.fontIcon ?? data.iconPath : (string) null;
    }

    public GMAudioTrackAdapter(ResourceBase _res)
      : base(_res)
    {
    }
  }
}
