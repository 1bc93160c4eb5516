/*
 * Links a nested-sequence track resource to the sequence editor by building the canvas item,
 * dope-sheet key, dope-sheet track row and hierarchy entry that show it, and by reading and
 * replacing its keyframe store. Each method casts Resource to GMSequenceTrack, so the adapter must
 * wrap one. setKeyframeStore and getDefaultResource work as a pair: replacing the store re-reads
 * the first key, so TrackAsset follows whichever sequence that key names.
 */
namespace SolbeTec.Resources;

using System;
using GUI.Gadgets.Sequences;
using GUI.Gadgets.Sequences.Canvas;
using Sequences;
using Sequences.Extensions;


/// <summary>
/// Adapter for nested sequence tracks; keys hold AssetSequenceKeyframe values.
/// </summary>
public class GMSequenceTrackAdapter : GMResourceTrackAdapter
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
    // Since the cast uses as, a keyframe of another type reaches CanvasSequence as null.
    return new CanvasSequence(canvas, Resource as GMSequenceTrack, keyframe as Keyframe<AssetSequenceKeyframe>, this.getParentSequence());
  }

  public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
  {
    // Position, stretch and length are copied straight from the keyframe, so the dope-sheet key
    // matches the stored key.
    return new SequenceDopeSheetKey(dopesheet, Resource as GMSequenceTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
    {
      StyleName = "dope_sheet_key_sequence",
      InheritTrackColour = true
    };
  }

  public override GUI.Gadgets.Sequences.Dope_Sheet.DopeSheetTrack getDopeSheetTrack(GUI.Gadgets.Sequences.Dope_Sheet.DopeSheetTrackPanel _trackPanel, GUI.Gadgets.Sequences.Dope_Sheet.IDopeSheetModel _model)
  {
    return new GUI.Gadgets.Sequences.Dope_Sheet.DopeSheetTrack(_trackPanel, _model) {
      StyleName = "dope_sheet_track_sequence"
    };
  }

  public override GUI.Gadgets.Sequences.Dope_Sheet.SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
  {
    return new GUI.Gadgets.Sequences.Dope_Sheet.SequenceDopeSheetHierarchyItem(_track, _dopesheet) {
      StyleName = "sequence_dope_sheet_hierarchy_item_resource"
    };
  }

  /// <summary>
  /// Must stay in step with createEmptyKeyframeStore and setKeyframeStore, because setKeyframeStore
  /// stores null for any other store type.
  /// </summary>
  public override Type getSupportedKeyframeType()
  {
    return typeof(AssetSequenceKeyframe);
  }

  public override IKeyframeStore getKeyframeStore()
  {
    // Returns the store field held on the track itself, so edits made through it change the track.
    return (Resource as GMSequenceTrack).keyframes;
  }

  public override IKeyframeStore createEmptyKeyframeStore()
  {
    return new KeyframeStore<AssetSequenceKeyframe>();
  }

  public override void setKeyframeStore(IKeyframeStore _store)
  {
    (Resource as GMSequenceTrack).keyframes = _store as KeyframeStore<AssetSequenceKeyframe>;
    // Keeps the deletion watch on the sequence named by the first key.
    this.TrackAsset = this.getDefaultResource();
  }

  public override IKeyframeValueDialog getKeyframeValueDialog()
  {
    return new SequenceValueDialog("ShowValueDialog_Guid");
  }

  public override ResourceBase getDefaultResource()
  {
    GMSequenceTrack seqTrack = Resource as GMSequenceTrack;
    // The null test comes first, so GetKeyframes is never called on a missing store.
    if (seqTrack.keyframes == null || seqTrack.keyframes.GetKeyframes().Count == 0)
    {
      return null;
    }
    // Null for a missing or empty store; throws if the first value is not an
    // AssetSequenceKeyframe.
    return (seqTrack.keyframes.GetKeyframes()[0].First() as AssetSequenceKeyframe).Id;
  }

  /// <summary>
  /// Always the generic sequence icon, not the keyed sequence's.
  /// </summary>
  public override string getPreviewIcon()
  {
    // Looks up editor asset data by the GMSequence class name; when no entry exists the result is
    // null, otherwise the font icon is preferred over the image path.
    IDEAssetData seqData = IDEAssetData.GetData(typeof(GMSequence).Name);
    if (seqData != null)
    {
      return seqData.fontIcon ?? seqData.iconPath;
    }
    return null;
  }

  public GMSequenceTrackAdapter(ResourceBase _res) : base(_res)
  {
    // Sequence tracks carry user data, unlike the other track adapters here.
    this.traits = eTrackTraits.HasUserData;
  }
}
