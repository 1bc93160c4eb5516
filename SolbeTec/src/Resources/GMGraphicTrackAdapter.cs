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
  public class GMGraphicTrackAdapter : GMResourceTrackAdapter
  {
    public override bool hasCanvasElement => true;

    public override bool isCanvasElementActive => true;

    /// <summary>
    /// Gets its canvas item, where they interact on a stage.
    /// 
    /// </summary>
    /// <returns>The canvas item.</returns>
    /// <param name="canvas">The canvas for the sequence.</param>
    /// <param name="keyframe">The keyframe.</param>
    public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
    {
      // The cast assumes the keyframe comes from this track's sprite keyframe store.
      return (CanvasItem) new CanvasSprite(canvas, Resource as GMGraphicTrack, (Keyframe<AssetSpriteKeyframe>) keyframe, getParentSequence());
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
      return new SequenceDopeSheetKey(dopesheet, Resource as GMGraphicTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
      {
        StyleName = "dope_sheet_key_graphic",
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
        StyleName = "dope_sheet_track_graphic"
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

    public override Type getSupportedKeyframeType()
    {
      return typeof (AssetSpriteKeyframe);
    }

    /// <summary>
    /// Returns the keyframe store.
    /// 
    /// </summary>
    /// <returns>The keyframe store.</returns>
    public override IKeyframeStore getKeyframeStore() => (Resource as GMGraphicTrack).keyframes;

    public override IKeyframeStore createEmptyKeyframeStore() => (IKeyframeStore) new KeyframeStore<AssetSpriteKeyframe>();

    /// <summary>
    /// Swapping the store also resets TrackAsset to the default resource of the new keyframes.
    /// </summary>
    public override void setKeyframeStore(IKeyframeStore _store)
    {
      GMGraphicTrack resource = Resource as GMGraphicTrack;
      resource.keyframes = (KeyframeStore<AssetSpriteKeyframe>) _store;
      TrackAsset = getDefaultResource();
    }

    public override IKeyframeValueDialog getKeyframeValueDialog()
    {
      return (IKeyframeValueDialog) new GraphicValueDialog("ShowValueDialog_RGraphic");
    }

    public override string getPreviewIconAtKey(IKeyframe _keyframe)
    {
      // The cast throws if the first value is not an AssetKeyframe. A null first value gives no
      // icon.
      AssetKeyframe keyframe = (AssetKeyframe) _keyframe.First();
      if (keyframe == null || keyframe.Id == null)
        return (string) null;
      return keyframe.Id.adapter<IDEResourceAdapter>().iconPath;
    }

    /// <summary>
    /// Gets the preview icon for the track. This does not include canvas icons. Ie. The little flag icon in a value track.
    /// 
    /// </summary>
    /// <returns>The preview icon.</returns>
    public override string getPreviewIcon()
    {
      // The track icon comes from the default resource's adapter when there is one, and falls back
      // to the generic sprite asset icon otherwise.
      ResourceBase defaultResource = getDefaultResource();
      if (defaultResource != null)
      {
        IDEResourceAdapter resourceAdapter = defaultResource.adapter<IDEResourceAdapter>();
        if (resourceAdapter != null)
          return resourceAdapter.iconPath;
      }
      IDEAssetData data = IDEAssetData.GetData(typeof (GMSprite).Name);
      return data != null ? data.fontIcon ?? data.iconPath : (string) null;
    }

    public GMGraphicTrackAdapter(ResourceBase _res)
      : base(_res)
    {
    }
  }
}
