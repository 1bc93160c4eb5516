/*
 * Provides sequence editor support for a track whose keyframes hold AssetParticleSystemKeyframe
 * values. It supplies the particle system canvas item, dope sheet pieces with graphic styling, and
 * no value dialog. Keyframe storage lives on the GMParticleTrack resource. Replacing the store
 * updates TrackAsset so deletion tracking follows the first keyframe's particle system.
 * GetParticleSystemBounds gives the canvas a rectangle and an origin offset, and falls back to a
 * fixed 40-unit square when no system is referenced.
 */
namespace SolbeTec.Resources;

using System;
using GUI.Gadgets.Sequences.Dope_Sheet;
using Core.Utils;
using GUI.Gadgets.Sequences;
using GUI.Gadgets.Sequences.Canvas;
using Sequences;
using Sequences.Extensions;


public class GMParticleTrackAdapter : GMResourceTrackAdapter
{
  /// <summary>
  /// Re-cast on every access; this is null if the resource is not a GMParticleTrack.
  /// </summary>
  private GMParticleTrack ParticleTrack { get => this.Resource as GMParticleTrack; }
    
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
    return new CanvasParticleSystem(canvas, this.ParticleTrack, keyframe as Keyframe<AssetParticleSystemKeyframe>, this.getParentSequence());
  }

  public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
  {
    return new SequenceDopeSheetKey(dopesheet, this.ParticleTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe)
    {
      StyleName = "dope_sheet_key_graphic",
      InheritTrackColour = true
    };
  }

  public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
  {
    return new DopeSheetTrack(_trackPanel, _model) {
      StyleName = "dope_sheet_track_graphic"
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
    return typeof(AssetParticleSystemKeyframe);
  }

  public override IKeyframeStore getKeyframeStore()
  {
    return this.ParticleTrack.keyframes;
  }

  public override IKeyframeStore createEmptyKeyframeStore()
  {
    return new KeyframeStore<AssetParticleSystemKeyframe>();
  }

  public override void setKeyframeStore(IKeyframeStore _store)
  {
    // A store of any other keyframe type becomes null through the as-cast.
    this.ParticleTrack.keyframes = _store as KeyframeStore<AssetParticleSystemKeyframe>;
    this.TrackAsset = this.getDefaultResource();
  }

  public override IKeyframeValueDialog getKeyframeValueDialog()
  {
    return null;
  }

  public override string getPreviewIcon()
  {
    // The icon is always the particle system asset type's icon, whichever system the keyframes
    // reference.
    IDEAssetData psData = IDEAssetData.GetData<GMParticleSystem>();
    if (psData != null)
    {
      return psData.fontIcon ?? psData.iconPath;
    }
    return null;
  }

  public override ResourceBase getDefaultResource()
  {
    GMParticleTrack particleTrack = this.ParticleTrack;
    if (particleTrack.keyframes == null || particleTrack.keyframes.GetKeyframes().Count == 0)
    {
      return null;
    }
    // The conditional access gives null when the first keyframe's value is not a particle system
    // keyframe.
    return (particleTrack.keyframes.GetKeyframes()[0].First() as AssetParticleSystemKeyframe)?.Id;
  }

  public SolbeTec.Core.Utils.rect GetParticleSystemBounds(out float _sourceOriginX, out float _sourceOriginY)
  {
    GMParticleSystem system = this.getDefaultResource() as GMParticleSystem;
    SolbeTec.Core.Utils.rect rect0 = new SolbeTec.Core.Utils.rect();
    float minX, minY, maxX, maxY;
    // The same size is passed to GetBounds and used for the fallback square.
    float defaultSize = 40.0f;
    
    if (system != null)
    {
      system.GetBounds(out minX, out minY, out maxX, out maxY, defaultSize);
      rect0 = new rect(minX, minY, maxX, maxY, false);
      // The origin is made relative to the rectangle's x and y: an xorigin of 10 with rect0.x of
      // -30 gives 40.
      _sourceOriginX = system.xorigin - rect0.x;
      _sourceOriginY = system.yorigin - rect0.y;
    }
    else
    {
      // With no system, a square centred on zero is used, with x and y at -20 and a size of 40.
      rect0 = new rect(-defaultSize * 0.5f, -defaultSize * 0.5f, defaultSize, defaultSize, true);
      // The origin is half the rectangle's width and height measured from its corner, which puts
      // it at the square's centre.
      _sourceOriginX = rect0.w * 0.5f;
      _sourceOriginY = rect0.h * 0.5f;
    }
    return rect0;
  }

  public GMParticleTrackAdapter(ResourceBase _res) : base(_res)
  {
  }
}
