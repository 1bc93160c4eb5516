/*
 * Base class for tracks whose keyframes refer to an asset. It keeps one OnDeleted subscription on
 * the track's current asset and removes the track from its parent when that asset is deleted.
 * Subclasses set TrackAsset after replacing their keyframe store, and PostDeserialise sets it
 * after loading.
 */
namespace SolbeTec.Resources;

using GUI.Gadgets.Sequences;
using Sequences;


public class GMResourceTrackAdapter : GMTrackAdapter
{
  private ResourceBase mTrackAsset;

  protected ResourceBase TrackAsset
  {
    get
    {
      return this.mTrackAsset;
    }
    set
    {
      // Assigning the same asset again does nothing, so the handler is never subscribed twice.
      if (value != this.mTrackAsset)
      {
        if (this.mTrackAsset != null)
        {
          this.mTrackAsset.OnDeleted -= this.OnTrackAssetDeleted;
        }
        this.mTrackAsset = value;
        if (this.mTrackAsset != null)
        {
          this.mTrackAsset.OnDeleted += this.OnTrackAssetDeleted;
        }
      }
    }
  }

  private void OnTrackAssetDeleted(object _sender)
  {
    this.removeFromParent(true);
  }

  public override void Deleted()
  {
    // Clearing the asset unsubscribes, so a deleted track no longer reacts to its asset being
    // removed.
    this.TrackAsset = null;
  }

  public override void PostDeserialise(GMProject _project)
  {
    base.PostDeserialise(_project);
    this.TrackAsset = this.getDefaultResource();
  }

  public void ChangeResource(ResourceBase _resId)
  {
    // Works on a copy and writes it back through setKeyframeStore, which also lets subclasses
    // retarget TrackAsset. A null store makes this a no-op.
    IKeyframeStore store = this.getKeyframeStore()?.Copy();
    var keyFrames = store?.GetKeyframes();
    if (keyFrames != null)
    {
      foreach (IKeyframe kf in keyFrames)
      {
        AssetKeyframe spriteKeyframe = (kf.First() as AssetKeyframe);
        if (spriteKeyframe != null)
        {
          spriteKeyframe.Id = _resId;
        }
      }
      this.setKeyframeStore(store);
    }
  }
  
  public virtual void InitAssetTrack(GMSequence _sequence)
  {
  }

  public GMResourceTrackAdapter(ResourceBase _res) : base(_res)
  {
  }
}
