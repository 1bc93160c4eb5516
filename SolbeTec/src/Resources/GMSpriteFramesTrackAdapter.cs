/*
 * Provides sequence editor support for a track of sprite frame keyframes. It supplies the keyframe
 * type and store, a sprite canvas item, sprite frame dope keys, a plain hierarchy row and a
 * graphic value dialog. It derives from GMTrackAdapter directly, so, unlike the asset track
 * adapters, it has no TrackAsset deletion tracking.
 */
namespace SolbeTec.Resources;

using System;
using GUI.Gadgets.Sequences.Dope_Sheet;
using Core.Utils;
using GUI.Gadgets.Sequences;
using GUI.Gadgets.Sequences.Canvas;
using Sequences;
using Sequences.Extensions;


public class GMSpriteFramesTrackAdapter : GMTrackAdapter
{
  public override bool hasCanvasElement
  {
    get { return true; }
  }

  public override bool isCanvasElementActive
  {
    get { return true; }
  }

  public override Type getSupportedKeyframeType()
  {
    return typeof(SpriteFrameKeyframe);
  }

  public override IKeyframeStore getKeyframeStore()
  {
    return (this.Resource as GMSpriteFramesTrack).keyframes;
  }

  public override IKeyframeStore createEmptyKeyframeStore()
  {
    return new KeyframeStore<SpriteFrameKeyframe>();
  }

  public override void setKeyframeStore(IKeyframeStore _store)
  {
    (this.Resource as GMSpriteFramesTrack).keyframes = _store as KeyframeStore<SpriteFrameKeyframe>;
  }

  /// <summary>
  /// A linear scan that returns the first keyframe whose value at index 0 has the given Id, or null
  /// when none matches or the store holds no keyframe list.
  /// </summary>
  public Keyframe<SpriteFrameKeyframe> findFrameById(ResourceBase _id)
  {
    KeyframeStore<SpriteFrameKeyframe> spriteStore = (this.Resource as GMSpriteFramesTrack).keyframes;
    if (spriteStore.Keyframes == null)
      return null;
    foreach (Keyframe<SpriteFrameKeyframe> keyframeSprite in spriteStore.Keyframes)
    {
      if (((keyframeSprite.GetValue(0) as AssetKeyframe)).Id == _id)
        return keyframeSprite;
    }
    return null;
  }

  public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
  {
    // The keyframe is handed over with an as-cast, so a keyframe of another value type arrives as
    // null.
    return new CanvasSprite(canvas, this.Resource as GMSpriteFramesTrack, keyframe as Keyframe<SpriteFrameKeyframe>, this.getParentSequence());
  }

  public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
  {
    return new SpriteFrameDopeKey(dopesheet, this.Resource as GMSpriteFramesTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
    {
      StyleName = "dope_sheet_key_sprite_frame"
    };
  }

  public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
  {
    return new DopeSheetTrack(_trackPanel, _model) {
      StyleName = "dope_sheet_track_spriteframes"
    };
  }

  public override SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
  {
    return new SequenceDopeSheetHierarchyItem(_track, _dopesheet);
  }

  public override IKeyframeValueDialog getKeyframeValueDialog()
  {
    return new GraphicValueDialog("ShowValueDialog_RGraphic");
  }

  public GMSpriteFramesTrackAdapter(ResourceBase _res) : base(_res)
  {
  }
}
