/*
 * Captures a canvas item's transform when a mouse interaction starts and reports that snapshot to
 * the mouse-interaction code through the MouseInteractionItem overrides. The constructor copies
 * the item's deltas, rotation, scale and bounding-box size, and converts its origin and box centre
 * into child space. The getters then return these frozen values, not the live item's.
 * ApplyOriginalState and ApplyCurrentState swap the item's deltas between the snapshot and
 * whatever was in place at the swap, which is how MouseUndoAction undoes and redoes a drag.
 * ApplyOriginalState must run before ApplyCurrentState, because only ApplyOriginalState fills the
 * stashed deltas.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Sequences.Extensions.ResourceTracks;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class InspectorModifiesTrackAttribute : Attribute
{
  public string TrackName { get; set; }

  public InspectorModifiesTrackAttribute(string trackName)
  {
    this.TrackName = trackName;
  }
}

internal class CanvasMouseInteractionItem : MouseInteractionItem
{
  public readonly CanvasItem Item;
  public readonly float X;
  public readonly float Y;
  private readonly rect LocalAxisAlignedBounds;
  private readonly rect GlobalBounds;
  private readonly float OriginalRotation;
  private readonly float OriginalWidth;
  private readonly float OriginalHeight;
  public readonly float OriginalScaleX;
  public readonly float OriginalScaleY;
  public readonly DeltaVars Original;
  public DeltaVars Previous;
  private DeltaVars Stashed;

  /// <summary>
  /// Items without STraitBoundingBox keep zero width and height and a centre of (0,0), so their
  /// local bounds collapse to a point at the transformed centre.
  /// </summary>
  public CanvasMouseInteractionItem(CanvasItem _item)
  {
    this.Item = _item;
    this.Original = _item.Deltas;
    this.Previous = _item.Deltas;
    this.OriginalRotation = _item.LocalVars.Rotation;
    this.OriginalScaleX = _item.LocalVars.ScaleX;
    this.OriginalScaleY = _item.LocalVars.ScaleY;
    point centre;
    if (_item is STraitBoundingBox traitBoundingBox)
    {
      this.OriginalWidth = traitBoundingBox.BoundingBoxWidth;
      this.OriginalHeight = traitBoundingBox.BoundingBoxHeight;
      centre = new point(traitBoundingBox.BoundingBoxWidth * 0.5f, traitBoundingBox.BoundingBoxHeight * 0.5f);
    }
    else
      centre = new point();
    float originX = _item.OriginX;
    float originY = _item.OriginY;
    _item.TransformGlobalToChild(ref originX, ref originY);
    this.X = originX;
    this.Y = originY;
    float centreX = centre.x;
    float centreY = centre.y;
    _item.TransformGlobalToChild(ref centreX, ref centreY);
    // The bounds are built around the child-space centre using the scaled size. For example, a
    // 100x50 box with scale (2,1) gives a 200x50 rect starting at centreX-100, centreY-25.
    float scaledWidth = this.OriginalWidth * this.Item.LocalVars.ScaleX;
    float scaledHeight = this.OriginalHeight * this.Item.LocalVars.ScaleY;
    this.LocalAxisAlignedBounds = new rect(centreX - scaledWidth * 0.5f, centreY - scaledHeight * 0.5f, scaledWidth, scaledHeight, true);
    this.GlobalBounds = _item.GlobalBounds;
  }

  public void ApplyOriginalState()
  {
    // The deltas in place now are kept in Stashed so that ApplyCurrentState can put them back.
    this.Stashed = this.Item.Deltas;
    this.Item.Deltas = this.Original;
    // Each dirty flag is raised only for the components whose stashed and original values differ
    // exactly.
    this.Item.DirtyPosition = (double) this.Stashed.X != (double) this.Original.X || (double) this.Stashed.Y != (double) this.Original.Y;
    this.Item.DirtyScale = (double) this.Stashed.ScaleX != (double) this.Original.ScaleX || (double) this.Stashed.ScaleY != (double) this.Original.ScaleY;
    this.Item.DirtyRotation = (double) this.Stashed.Rotation != (double) this.Original.Rotation;
    this.Item.DirtyOrigin = (double) this.Stashed.OriginX != (double) this.Original.OriginX || (double) this.Stashed.OriginY != (double) this.Original.OriginY;
  }

  public void ApplyCurrentState() => this.Item.Deltas = this.Stashed;

  /// <summary>
  /// Math.Abs keeps the sizes positive under a flipped scale: width 100 with ScaleX -2 reports 200.
  /// </summary>
  public override point GetLocalDimensions() => new point(Math.Abs(this.OriginalWidth * this.OriginalScaleX), Math.Abs(this.OriginalHeight * this.OriginalScaleY));

  public override point GetOriginalDimensions() => new point(this.OriginalWidth, this.OriginalHeight);

  public override float GetRotation() => this.OriginalRotation;

  public override point GetPosition() => new point(this.X, this.Y);

  public override point GetScale() => new point(this.OriginalScaleX, this.OriginalScaleY);

  public override rect GetLocalAxisAlignedBounds() => this.LocalAxisAlignedBounds;

  public override rect GetGlobalAxisAlignedBounds() => this.GlobalBounds;

  public override point GetLocalAxisAlignedCenter() => this.LocalAxisAlignedBounds.Centre();

  public override point GetLocalOrigin() => new point(this.Item.OriginX, this.Item.OriginY);

  /// <summary>
  /// The point is made relative to the centre, passed through the item's global-to-local transform
  /// and moved back. The helper then rotates it into the oriented box.
  /// </summary>
  public override void ConvertAAPosToOBB(ref float _x, ref float _y, point _centre, float _rotation)
  {
    _x -= _centre.x;
    _y -= _centre.y;
    this.Item.TransformGlobalToLocal(ref _x, ref _y);
    _x += _centre.x;
    _y += _centre.y;
    MouseInteractionsHelper.ConvertAxisAlignedPosToOBB(ref _x, ref _y, _centre, _rotation);
  }

  public override SolbeTec.Core.Utils.Matrix4 GetGlobalMatrix() => this.Item.ClientToChildMatrix;

  /// <summary>
  /// The matrices are rebuilt first so the result reflects the current deltas.
  /// GetGlobalAxisAlignedBounds, by contrast, returns the bounds taken at construction.
  /// </summary>
  public override rect CalculateGlobalAABB()
  {
    this.Item.RebuildMatrices(true);
    return this.Item.SelfGlobalBounds;
  }

  /// <summary>
  /// The frame and origin properties fall back to zero, false or the default eOrigin when the item
  /// is not of the matching type.
  /// </summary>
  public override float FrameW => this.Item is CanvasFrameItem? ((CanvasFrameItem) this.Item).FrameW : 0.0f;

  public override float FrameH => this.Item is CanvasFrameItem? ((CanvasFrameItem) this.Item).FrameH : 0.0f;

  public override bool CentreOrigin => this.Item is CanvasFrameItem && ((CanvasFrameItem) this.Item).CentreOrigin;

  public override eOrigin FrameOrigin => this.Item is CanvasText ? ((CanvasText) this.Item).FrameOrigin : default (eOrigin);
}
