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
  public class GMCodeTrackAdapter : GMResourceTrackAdapter
  {
    /// <summary>
    /// Code tracks have no canvas item on the stage.
    /// 
    /// </summary>
    /// <returns>Always null.</returns>
    /// <param name="canvas">The canvas for the sequence.</param>
    /// <param name="keyframe">The keyframe.</param>
    public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe) => (CanvasItem) null;

    /// <summary>
    /// Gets the dope sheet key for a keyframe.
    /// </summary>
    /// <returns>The dope sheet key.</returns>
    /// <param name="dopesheet">The sequence dope sheet.</param>
    /// <param name="keyframe">The keyframe data</param>
    /// <see cref="N:SolbeTec.GUI.Gadgets.Sequences"/>
    public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
    {
      // Code keys use their own key widget type instead of the base dope sheet key.
      return (SequenceDopeSheetKey) new CodeDopeKey(dopesheet, Resource as GMCodeTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
      {
        StyleName = "dope_sheet_key_code",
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
    public override DopeSheetTrack getDopeSheetTrack(
      DopeSheetTrackPanel _trackPanel,
      IDopeSheetModel _model)
    {
      return new DopeSheetTrack(_trackPanel, _model)
      {
        StyleName = "dope_sheet_track_code"
      };
    }

    public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(
      SequenceDopeSheet _dopesheet,
      SequenceTrackModel _track)
    {
      // No style name is set, so the item keeps its default style.
      return new SequenceDopeSheetHierarchyItem(_track, _dopesheet);
    }

    public override Type getSupportedKeyframeType()
    {
      return typeof (CodeKeyframe);
    }

    /// <summary>
    /// Returns the keyframe store.
    /// 
    /// </summary>
    /// <returns>The keyframe store.</returns>
    public override IKeyframeStore getKeyframeStore() => (Resource as GMCodeTrack).keyframes;

    public override IKeyframeStore createEmptyKeyframeStore() => (IKeyframeStore) new KeyframeStore<CodeKeyframe>();

    /// <summary>
    /// Swapping the store also updates TrackAsset to the new store's default resource.
    /// </summary>
    public override void setKeyframeStore(IKeyframeStore _store)
    {
      GMCodeTrack resource = Resource as GMCodeTrack;
      resource.keyframes = (KeyframeStore<CodeKeyframe>) _store;
      TrackAsset = getDefaultResource();
    }

    public override IKeyframeValueDialog getKeyframeValueDialog()
    {
      return (IKeyframeValueDialog) new ScriptValueDialog("ShowValueDialog_Guid");
    }

    /// <summary>
    /// Gets the preview icon for the track. This does not include canvas icons. Ie. The little flag icon in a value track.
    /// 
    /// </summary>
    /// <returns>The preview icon.</returns>
    public override string getPreviewIcon()
    {
      // With no default script, the generic script icon is shown, preferring the font icon.
      ResourceBase defaultResource = getDefaultResource();
      if (defaultResource != null)
        return defaultResource.adapter<IDEResourceAdapter>().iconPath;
      IDEAssetData data = IDEAssetData.GetData(typeof (GMScript).Name);
      return data != null ? data.fontIcon ?? data.iconPath : (string) null;
    }

    public GMCodeTrackAdapter(ResourceBase _res)
      : base(_res)
    {
    }
  }
}
