/*
 * Snapshots a canvas item's transform when a mouse interaction begins, so a drag, rotate or resize
 * can be measured against fixed starting values while the item itself keeps changing. The
 * constructor captures the deltas, rotation, scale, bounding-box size, origin position and bounds.
 * Most getters then return those frozen values, while GetLocalDimensions, GetLocalOrigin,
 * GetGlobalMatrix and CalculateGlobalAABB read the live item. ApplyOriginalState and
 * ApplyCurrentState swap the item's deltas out and back, and must be called in that order, because
 * the second restores what the first stashed.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences;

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

    /// <summary>
    /// Starts equal to Original; nothing in this class changes it afterwards, so it only moves when
    /// a caller assigns it.
    /// </summary>
    public DeltaVars Previous;

    /// <summary>
    /// Holds the deltas that ApplyOriginalState replaced; until that call it is a default
    /// DeltaVars, which ApplyCurrentState would write into the item.
    /// </summary>
    private DeltaVars Stashed;

    public CanvasMouseInteractionItem(CanvasItem _item)
    {
        Item = _item;
        Original = _item.Deltas;
        Previous = _item.Deltas;
        OriginalRotation = _item.LocalVars.Rotation;
        OriginalScaleX = _item.LocalVars.ScaleX;
        OriginalScaleY = _item.LocalVars.ScaleY;
        point origin;
        // Items without a bounding box keep width and height at 0, so their local bounds collapse
        // to a zero-size rect.
        if (_item is STraitBoundingBox bbox)
        {
            OriginalWidth = bbox.BoundingBoxWidth;
            OriginalHeight = bbox.BoundingBoxHeight;
            // The pivot is the box centre in its own units, e.g. a 100x40 box gives (50, 20).
            origin = new point(bbox.BoundingBoxWidth * 0.5f, bbox.BoundingBoxHeight * 0.5f);
        }
        else
        {
            origin = default;
        }

        float _x = _item.OriginX;
        float _y = _item.OriginY;
        // X and Y hold the item's origin converted into child space, and GetPosition returns them
        // unchanged for the rest of the interaction.
        _item.TransformGlobalToChild(ref _x, ref _y);
        X = _x;
        Y = _y;
        _x = origin.x;
        _y = origin.y;
        _item.TransformGlobalToChild(ref _x, ref _y);
        // The bounds size is the box size times the current local scale, centred on the
        // transformed centre, e.g. width 100 at scale 2 gives 200, spanning from the centre x
        // minus 100.
        float scaleX = OriginalWidth * Item.LocalVars.ScaleX;
        float scaleY = OriginalHeight * Item.LocalVars.ScaleY;
        LocalAxisAlignedBounds = new rect(_x - scaleX * 0.5f, _y - scaleY * 0.5f, scaleX, scaleY, true);
        GlobalBounds = _item.GlobalBounds;
    }

    public void ApplyOriginalState()
    {
        Stashed = Item.Deltas;
        Item.Deltas = Original;
        // Each dirty flag is raised only for a component that actually differs, so unchanged parts
        // are not marked for rebuilding.
        Item.DirtyPosition = Stashed.X != Original.X || Stashed.Y != Original.Y;
        Item.DirtyScale = Stashed.ScaleX != Original.ScaleX || Stashed.ScaleY != Original.ScaleY;
        Item.DirtyRotation = Stashed.Rotation != Original.Rotation;
        Item.DirtyOrigin = Stashed.OriginX != Original.OriginX || Stashed.OriginY != Original.OriginY;
    }

    public void ApplyCurrentState()
    {
        Item.Deltas = Stashed;
    }

    public override point GetLocalDimensions()
    {
        // Unlike GetScale this uses the live scale, and Abs keeps mirrored items at a positive
        // size.
        return new point(Math.Abs(OriginalWidth * Item.LocalVars.ScaleX), Math.Abs(OriginalHeight * Item.LocalVars.ScaleY));
    }

    public override point GetOriginalDimensions()
    {
        return new point(OriginalWidth, OriginalHeight);
    }

    public override float GetRotation()
    {
        return OriginalRotation;
    }

    public override point GetPosition()
    {
        return new point(X, Y);
    }

    public override point GetScale()
    {
        return new point(OriginalScaleX, OriginalScaleY);
    }

    public override rect GetLocalAxisAlignedBounds()
    {
        return LocalAxisAlignedBounds;
    }

    public override rect GetGlobalAxisAlignedBounds()
    {
        return GlobalBounds;
    }

    public override point GetLocalAxisAlignedCenter()
    {
        return LocalAxisAlignedBounds.Centre();
    }

    public override point GetLocalOrigin()
    {
        return new point(Item.OriginX, Item.OriginY);
    }

    public override void ConvertAAPosToOBB(ref float _x, ref float _y, point _centre, float _rotation)
    {
        // The point is moved relative to the centre, passed through the item's global-to-local
        // transform, moved back, then the helper applies the rotation-based conversion.
        _x -= _centre.x;
        _y -= _centre.y;
        Item.TransformGlobalToLocal(ref _x, ref _y);
        _x += _centre.x;
        _y += _centre.y;
        MouseInteractionsHelper.ConvertAxisAlignedPosToOBB(ref _x, ref _y, _centre, _rotation);
    }

    public override Matrix4 GetGlobalMatrix()
    {
        return Item.ClientToChildMatrix;
    }

    public override rect CalculateGlobalAABB()
    {
        // Matrices are rebuilt first so SelfGlobalBounds reflects the current deltas rather than
        // the last build.
        Item.RebuildMatrices(true);
        return Item.SelfGlobalBounds;
    }

    /// <summary>
    /// These frame properties fall back to 0, false or the default origin when the item is not a
    /// CanvasFrameItem.
    /// </summary>
    public override float FrameW => (Item as CanvasFrameItem)?.FrameW ?? 0f;
    
    public override float FrameH => (Item as CanvasFrameItem)?.FrameH ?? 0f;
    
    public override bool CentreOrigin => (Item as CanvasFrameItem)?.CentreOrigin ?? false;

    public override eOrigin FrameOrigin => (Item as CanvasFrameItem)?.FrameOrigin ?? default(eOrigin);
}
