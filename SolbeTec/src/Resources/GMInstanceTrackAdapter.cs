/*
 * Provides sequence editor support for a track whose keyframes hold AssetInstanceKeyframe values.
 * It creates the canvas item, the dope sheet key, track and hierarchy row with instance styling,
 * and it reads or replaces the keyframe store on the GMInstanceTrack resource. The asset
 * referenced by the first keyframe serves as the track's default resource. It is also the source
 * of the preview icon, which falls back to the generic GMObject asset icon.
 */
namespace SolbeTec.Resources;

using System;
using GUI.Gadgets.Sequences.Dope_Sheet;
using Core.Utils;
using GUI.Gadgets.Sequences;
using GUI.Gadgets.Sequences.Canvas;
using Sequences;
using Sequences.Extensions;


public class GMInstanceTrackAdapter : GMResourceTrackAdapter
{
  public override bool hasCanvasElement
  {
    get { return true; }
  }

  public override bool isCanvasElementActive
  {
    get { return true; }
  }

  public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
  {
    // The keyframe is handed over with an as-cast, so a keyframe of another value type arrives as
    // null.
    return new CanvasInstance(canvas, this.Resource as GMInstanceTrack, keyframe as Keyframe<AssetInstanceKeyframe>, this.getParentSequence());
  }

  public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
  {
    return new SequenceDopeSheetKey(dopesheet, this.Resource as GMInstanceTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
    {
      StyleName = "dope_sheet_key_instance",
      InheritTrackColour = true
    };
  }

  public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
  {
    return new DopeSheetTrack(_trackPanel, _model) {
      StyleName = "dope_sheet_track_instance"
    };
  }

  public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
  {
    return new SequenceDopeSheetHierarchyItem(_track, _dopesheet) {
      StyleName = "sequence_dope_sheet_hierarchy_item_resource"
    };
  }

  public override Type getSupportedKeyframeType()
  {
    return typeof(AssetInstanceKeyframe);
  }

  public override IKeyframeStore getKeyframeStore()
  {
    return (this.Resource as GMInstanceTrack).keyframes;
  }

  public override IKeyframeStore createEmptyKeyframeStore()
  {
    return new KeyframeStore<AssetInstanceKeyframe>();
  }

  public override void setKeyframeStore(IKeyframeStore _store)
  {
    (this.Resource as GMInstanceTrack).keyframes = _store as KeyframeStore<AssetInstanceKeyframe>;
    // Replacing the store points TrackAsset at the new first keyframe's asset, so the base class's
    // deletion subscription follows it.
    this.TrackAsset = this.getDefaultResource();
  }

  public override IKeyframeValueDialog getKeyframeValueDialog()
  {
    return new InstanceValueDialog("ShowValueDialog_Guid");
  }
  
  public override string getPreviewIconAtKey(IKeyframe _keyframe)
  {
    // A first value that is null or has no Id gives no icon for that key.
    AssetKeyframe kfKey = (AssetKeyframe)_keyframe.First();
    if (kfKey == null || kfKey.Id == null)
    {
      return null;
    }
    return kfKey.Id.adapter<IDEResourceAdapter>().iconPath;
  }

  public override ResourceBase getDefaultResource()
  {
    GMInstanceTrack instanceTrack = this.Resource as GMInstanceTrack;
    // A missing or empty store gives no default resource.
    if (instanceTrack.keyframes == null || instanceTrack.keyframes.GetKeyframes().Count == 0)
    {
      return null;
    }
    // Only index 0 counts: if the keyframes at 0 and 30 reference different objects, the first
    // one's Id is returned.
    return (instanceTrack.keyframes.GetKeyframes()[0].First() as AssetInstanceKeyframe).Id;
  }

  public override string getPreviewIcon()
  {
    ResourceBase defaultResource = getDefaultResource();
    if (defaultResource != null)
    {
      IDEResourceAdapter ideadapter = defaultResource.adapter<IDEResourceAdapter>();
      if (ideadapter != null)
      {
        return ideadapter.iconPath;
      }
    }
    // Fallback used when no keyframe asset or adapter exists: the icon registered for GMObject
    // assets, with fontIcon preferred over iconPath.
    IDEAssetData assetData = IDEAssetData.GetData(typeof(GMObject).Name);
    if (assetData == null)
    {
      return null;
    }
    return assetData.fontIcon ?? assetData.iconPath;
  }

  public GMInstanceTrackAdapter(ResourceBase _res) : base(_res)
  {
  }
}
