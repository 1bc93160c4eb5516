/*
 * Computes geometry for room items and tests how the resulting shapes relate. CalculateItemArea
 * builds a four-corner, possibly rotated box for each item kind, and CalculateAABounds reduces any
 * point set to an axis-aligned rectangle, with CalculateItemAABB chaining the two.
 * CalculateItemSize and MeasureItemSize give unrotated sizes and rotated layout sizes, including
 * the flex aspect-ratio rules. IsPointWithinPoly and DoPolysOverlap test convex polygons by sign
 * checks from AreVerticesClockwise and IsSeparatingAxis. The anchor helpers convert between room
 * positions and offsets from a point on a parent rectangle, and TextItemGadgetMap is static state
 * shared with text items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor;

public static class RoomItemHelper
{
    private const int DefaultSpriteWidth = 16;
    private const int DefaultSpriteHeight = 16;
    /// <summary>
    /// Passed to the particle system's GetBounds when an emitter's area is computed.
    /// </summary>
    public const int MinParticleBoundsSize = 32;
    /// <summary>
    /// CalculateItemArea looks up a text item here and asks the mapped gadget for its box. Text
    /// items without an entry get the default 16x16 box.
    /// </summary>
    internal static Dictionary<GMRTextItem, global::RoomEditor.TextItemGadget> TextItemGadgetMap = new Dictionary<GMRTextItem, global::RoomEditor.TextItemGadget>();

    /// <summary>
    /// The point counts as inside when it lies on the same side of every edge as the winding of the
    /// first three vertices, so the test holds only for convex polygons. Because of the &gt;= test,
    /// points on an edge count as inside. A null array or fewer than three vertices gives false.
    /// </summary>
    public static bool IsPointWithinPoly(point _point, point[] _vertices)
    {
        if (_vertices == null) 
            return false;
        int num = _vertices.Length;
        if (num < 3)
            return false;
        // The winding is taken from the first three vertices; if they are collinear the result is
        // zero and is treated as clockwise.
        bool clockwise = AreVerticesClockwise(_vertices[0], _vertices[1], _vertices[2]);
        for (int index = 0; index < num; ++index)
        {
            point _a = _vertices[index];
            point _c = _vertices[(index + 1) % num];
            if (AreVerticesClockwise(_a, _c, _point) != clockwise)
                return false;
        }
        return true;
    }

    /// <summary>
    /// This is the cross product (b-a)×(c-a) written out in full, and zero counts as clockwise.
    /// Example: a(0,0), b(1,0), c(0,1) gives 1, so the result is true.
    /// </summary>
    public static bool AreVerticesClockwise(point _a, point _b, point _c) 
        => _b.x * _c.y - _b.y * _c.x - _a.x * _c.y + _a.y * _c.x + _a.x * _b.y - _a.y * _b.x >= 0.0f;

    /// <summary>
    /// Convex-only overlap test. If either polygon's first vertex lies inside the other, they
    /// overlap at once. Otherwise any edge of either polygon with the whole other polygon outside
    /// it proves they are apart, and if no such edge is found they overlap.
    /// </summary>
    public static bool DoPolysOverlap(point[] _a, point[] _b)
    {
        if (_a == null || _b == null) 
            return false;
        int num1 = _a.Length;
        int num2 = _b.Length;
        if (num1 < 3 || num2 < 3)
            return false;
        if (IsPointWithinPoly(_a[0], _b))
            return true;
        if (IsPointWithinPoly(_b[0], _a))
            return true;
        for (int index1 = 0; index1 < num1; ++index1)
        {
            if (IsSeparatingAxis(_a[index1], _a[(index1 + 1) % num1], _a[(index1 + 2) % num1], _b))
                return false;
        }
        for (int index2 = 0; index2 < num2; ++index2)
        {
            if (IsSeparatingAxis(_b[index2], _b[(index2 + 1) % num2], _b[(index2 + 2) % num2], _a))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The edge a1→a2 separates the shapes when every point of _b lies on the opposite side from
    /// a3, the next vertex of the same polygon. An empty _b returns true.
    /// </summary>
    public static bool IsSeparatingAxis(point _a1, point _a2, point _a3, point[] _b)
    {
        // This is the edge vector rotated by 90 degrees. Example: the edge (0,0)→(2,0) gives the
        // normal (0,2), and a3 at (2,2) projects to 4, so the interior side is the positive one.
        point point = new point(-(_a2.y - _a1.y), _a2.x - _a1.x);
        bool flag = point.x * (_a3.x - _a1.x) + point.y * (_a3.y - _a1.y) >= 0.0f;
        foreach (point point1 in _b)
        {
            bool side = point.x * (point1.x - _a1.x) + point.y * (point1.y - _a1.y) >= 0.0f;
            if (flag == side)
                return false;
        }
        return true;
    }

    public static rect CalculateItemAABB(GMRItem _item, point _vOrigin = null) 
        => CalculateAABounds(CalculateItemArea(null, _item, _vOrigin));

    public static rect CalculateAABounds(point[] pts)
    {
        // A null or empty array yields a null rect rather than a zero-size one.
        if (pts == null || !Enumerable.Any<point>((IEnumerable<point>) pts))
            return (rect) null;
        float num1 = float.MaxValue;
        float num2 = float.MaxValue;
        float num3 = float.MinValue;
        float num4 = float.MinValue;
        // Example: the points (1,5) and (4,2) give min (1,2) and max (4,5).
        foreach (point pt in pts)
        {
            num1 = Math.Min(pt.x, num1);
            num3 = Math.Max(pt.x, num3);
            num2 = Math.Min(pt.y, num2);
            num4 = Math.Max(pt.y, num4);
        }
        return new rect(num1, num2, num3, num4, false);
    }

    /// <summary>
    /// Returns the unscaled, unrotated size. When _vCentreOrigin is given, it also receives the
    /// origin's offset from the centre of that size. Example: a 32x16 sprite with origin (0,0) sets
    /// (-16,-8). If no size source is found, the result is 16x16 and _vCentreOrigin is left
    /// untouched.
    /// </summary>
    public static point CalculateItemSize(GMRItem _item, point _vCentreOrigin)
    {
        point point1 = (point) null;
        point point2 = (point) null;
        if (_item is GMRSpriteGraphic gmrSpriteGraphic)
        {
            GMSprite spriteId = gmrSpriteGraphic.spriteId;
            if (spriteId != null)
            {
                point1 = new point((float) spriteId.width, (float) spriteId.height);
                point2 = new point((float) spriteId.xorigin, (float) spriteId.yorigin);
            }
        }
        else if (_item is GMRInstance gmrInstance)
        {
            GMSprite spriteResource = gmrInstance.SpriteResource;
            if (spriteResource != null)
            {
                point1 = new point((float) spriteResource.width, (float) spriteResource.height);
                point2 = new point((float) spriteResource.xorigin, (float) spriteResource.yorigin);
            }
        }
        else if (_item is GMRSequenceGraphic sequenceGraphic)
        {
            GMSequence sequenceId = sequenceGraphic.sequenceId;
            if (sequenceId != null)
            {
                rect sequenceArea = sequenceId.adapter<GMSequenceAdapter>().GetSequenceArea((SequenceCanvas) null);
                // The sequence's origin is measured against the centre of its own area, which may
                // not start at zero.
                _vCentreOrigin?.Set((float) sequenceId.xorigin - sequenceArea.CentreH, (float) sequenceId.yorigin - sequenceArea.CentreV);
                return new point(sequenceArea.w, sequenceArea.h);
            }
        }
        else if (_item is GMRTextItem gmrTextItem)
        {
            // The text area is measured with no stretch sizes; the origin is then resolved against
            // that area.
            point1 = global::RoomEditor.TextItemGadget.GetTextItemArea(gmrTextItem, 0.0f, 0.0f);
            gmrTextItem.GetOriginPos(point1.x, point1.y, out float _x, out float _y);
            point2 = new point(_x, _y);
        }
        if (point1 != (point) null)
        {
            if (point2 != (point) null)
                _vCentreOrigin?.Set(point2.x - point1.x * 0.5f, point2.y - point1.y * 0.5f);
            return point1;
        }
        return new point(16f, 16f);
    }

    public static point MeasureItemSize(GMRItem _item, float _width, float _height)
    {
        // Ignored items take up no space in layout.
        if (_item.ignore)
            return new point(0.0f, 0.0f);
        float num1 = 0.0f;
        float num2 = 0.0f;
        float num3 = 0.0f;
        float num4 = 1f;
        float num5 = 1f;
        GMRTextItem gmrTextItem = _item as GMRTextItem;
        if (_item is GMRSpriteGraphic gmrSpriteGraphic)
        {
            GMSprite spriteId = gmrSpriteGraphic.spriteId;
            if (spriteId != null)
            {
                num1 = (float) spriteId.width;
                num2 = (float) spriteId.height;
            }
            num4 = gmrSpriteGraphic.scaleX;
            num5 = gmrSpriteGraphic.scaleY;
            num3 = gmrSpriteGraphic.rotation;
        }
        else if (_item is GMRInstance gmrInstance)
        {
            GMSprite spriteResource = gmrInstance.SpriteResource;
            if (spriteResource != null)
            {
                num1 = (float) spriteResource.width;
                num2 = (float) spriteResource.height;
            }
            num4 = gmrInstance.scaleX;
            num5 = gmrInstance.scaleY;
            num3 = gmrInstance.rotation;
        }
        else if (_item is GMRSequenceGraphic sequenceGraphic)
        {
            GMSequence sequenceId = sequenceGraphic.sequenceId;
            if (sequenceId != null)
            {
                rect sequenceArea = sequenceId.adapter<GMSequenceAdapter>().GetSequenceArea((SequenceCanvas) null);
                num1 = sequenceArea.w;
                num2 = sequenceArea.h;
            }
            num4 = sequenceGraphic.scaleX;
            num5 = sequenceGraphic.scaleY;
            num3 = sequenceGraphic.rotation;
        }
        else if (gmrTextItem != null)
        {
            // Only the axes that stretch use the layout's width and height; the others measure the
            // text at its natural size.
            float cx = gmrTextItem.flexProperties.stretchWidth ? _width : 0.0f;
            float cy = gmrTextItem.flexProperties.stretchHeight ? _height : 0.0f;
            point textItemArea = global::RoomEditor.TextItemGadget.GetTextItemArea(gmrTextItem, cx, cy);
            num1 = textItemArea.x;
            num2 = textItemArea.y;
            num4 = gmrTextItem.scaleX;
            num5 = gmrTextItem.scaleY;
            num3 = gmrTextItem.rotation;
        }
        InstanceFlexProps flexProperties = _item.flexProperties;
        if (flexProperties != null && (flexProperties.stretchWidth || flexProperties.stretchHeight))
            num3 = 0.0f;
        float num6 = num1 * num4;
        float num7 = num2 * num5;
        point _x1;
        if ((double) num3 == 0.0)
        {
            _x1 = new point(Math.Abs(num6), Math.Abs(num7));
        }
        else
        {
            // The box around a rotated rectangle is the sum of the absolute projections of its two
            // rotated edge vectors. Example: 10x20 at 90° gives _a=(0,-10) and _b=(20,0), so the
            // result is 20x10.
            float radians = MathHelper.DegreesToRadians(-num3);
            double num8 = Math.Cos((double) radians);
            double num9 = Math.Sin((double) radians);
            point _a = new point((float) ((double) num6 * num8), (float) ((double) num6 * num9));
            point _b = new point((float) ((double) -num7 * num9), (float) ((double) num7 * num8));
            float num10 = Math.Abs(_a.x) + Math.Abs(_b.x);
            float num11 = Math.Abs(_a.y) + Math.Abs(_b.y);
            _x1 = new point(num10, num11);
        }
        // Aspect is kept only when the item stretches, keepAspect is set, the item is not a
        // wrapping text item and its parent is a GMRFlexPanel.
        if (flexProperties != null && flexProperties.keepAspect && (flexProperties.stretchWidth || flexProperties.stretchHeight))
        {
            bool? nullable;
            if (gmrTextItem == null)
            {
                nullable = new bool?();
            }
            else
            {
                nullable = gmrTextItem.wrap;
            }
            if (!nullable.GetValueOrDefault())
            {
                GMRFlexPanel parent1 = _item.parent as GMRFlexPanel;
                if (parent1 != null)
                {
                    var flag1 = parent1.width.unit == eYGUnit.Auto;
                    var flag2 = parent1.height.unit == eYGUnit.Auto;
                    float num12 = flag1 ? _x1.x : _width;
                    float num13 = flag2 ? _x1.y : _height;
                    // This is the unscaled width-to-height ratio of the item's own content.
                    float num14 = num1 / num2;
                    bool flag3 = true;
                    // With both parent axes Auto, the item's ratio is compared with the available
                    // box ratio to choose the axis that limits. Example: ratio 2 in a 100x100 box
                    // sets flag3, so the height becomes 100/2 = 50.
                    if (flag1 & flag2)
                    {
                        float num15 = num12 / num13;
                        flag3 = (double) num14 > (double) num15;
                    }
                    else if (flag1)
                    {
                        _x1.x = Math.Abs(_height * num14);
                        flag3 = false;
                    }
                    else if (flag2)
                        _x1.y = Math.Abs(_width / num14);
                    // This step also runs after the single-Auto branches and recomputes the value
                    // they set.
                    if (flag3)
                        _x1.y = Math.Abs(num12 / num14);
                    else
                        _x1.x = Math.Abs(num13 * num14);
                }
            }
        }
        return _x1;
    }

    /// <summary>
    /// Returns four corners in this order: the origin-side corner, then along the width edge, the
    /// opposite corner, then along the height edge. When _vOrigin is given it receives the offset
    /// from the box centre to the item position, measured before translation. Exceptions are logged
    /// and the default box is returned.
    /// </summary>
    public static point[] CalculateItemArea(
        GUIBase _gadget,
        GMRItem _item,
        point _vOrigin = null)
    {
        try
        {
            // Plain graphics use their w and h with no scale or rotation, and the item position is
            // the top-left corner.
            if (_item is GMRGraphic gmrGraphic)
            {
                if (_vOrigin != (point) null)
                {
                    _vOrigin.x = (float) gmrGraphic.w * -0.5f;
                    _vOrigin.y = (float) gmrGraphic.h * -0.5f;
                }
                return new point[4]
                {
                    new point(_item.x, _item.y),
                    new point(_item.x + (float) gmrGraphic.w, _item.y),
                    new point(_item.x + (float) gmrGraphic.w, _item.y + (float) gmrGraphic.h),
                    new point(_item.x, _item.y + (float) gmrGraphic.h)
                };
            }
            if (_item is GMRSpriteGraphic gmrSpriteGraphic)
            {
                GMSprite spriteId = gmrSpriteGraphic.spriteId;
                // These are the scaled width and height edge vectors, and _b is the scaled
                // top-left corner relative to the sprite origin.
                point point1 = new point(gmrSpriteGraphic.scaleX * (float) spriteId.width, 0.0f);
                point point2 = new point(0.0f, gmrSpriteGraphic.scaleY * (float) spriteId.height);
                point _b = new point(-(float) spriteId.adapter<GMSpriteAdapter>().xorigin * gmrSpriteGraphic.scaleX, -(float) spriteId.adapter<GMSpriteAdapter>().yorigin * gmrSpriteGraphic.scaleY);
                float rotation = gmrSpriteGraphic.rotation;
                if ((double) rotation != 0.0)
                {
                    // The rotation is negated before the standard 2D rotation is applied to both
                    // edges and the corner offset. Example: 90° turns the width edge (w,0) into
                    // (0,-w).
                    float radians = MathHelper.DegreesToRadians(-rotation);
                    double num1 = Math.Cos((double) radians);
                    double num2 = Math.Sin((double) radians);
                    point1 = new point((float) ((double) point1.x * num1), (float) ((double) point1.x * num2));
                    point2 = new point((float) ((double) -point2.y * num2), (float) ((double) point2.y * num1));
                    _b = new point((float) ((double) _b.x * num1 - (double) _b.y * num2), (float) ((double) _b.x * num2 + (double) _b.y * num1));
                }
                if (_vOrigin != (point) null)
                {
                    // The box centre relative to the item position is the corner offset plus half
                    // of each edge, and _vOrigin is set to its negation.
                    point point3 = point1 * 0.5 + point2 * 0.5;
                    _vOrigin.x = -(_b.x + point3.x);
                    _vOrigin.y = -(_b.y + point3.y);
                }
                // The item position is added only after _vOrigin has been derived, which keeps
                // that offset relative to the item.
                _b.x += _item.x;
                _b.y += _item.y;
                return new point[4]
                {
                    _b,
                    _b + point1,
                    _b + point1 + point2,
                    _b + point2
                };
            }
            if (_item is GMRInstance gmrInstance)
            {
                GMSprite spriteResource = gmrInstance.SpriteResource;
                // An instance without a sprite gets a 16x16 box, scaled by the instance, with its
                // origin at the top-left corner.
                point point4 = spriteResource != null ? new point(gmrInstance.scaleX * (float) spriteResource.width, 0.0f) : new point(gmrInstance.scaleX * 16f, 0.0f);
                point point5 = spriteResource != null ? new point(0.0f, gmrInstance.scaleY * (float) spriteResource.height) : new point(0.0f, gmrInstance.scaleY * 16f);
                point _b = spriteResource != null ? new point(-(float) spriteResource.adapter<GMSpriteAdapter>().xorigin * gmrInstance.scaleX, -(float) spriteResource.adapter<GMSpriteAdapter>().yorigin * gmrInstance.scaleY) : new point(0.0f, 0.0f);
                if ((double) gmrInstance.rotation != 0.0)
                {
                    float radians = MathHelper.DegreesToRadians(-gmrInstance.rotation);
                    double num3 = Math.Cos((double) radians);
                    double num4 = Math.Sin((double) radians);
                    point4 = new point((float) ((double) point4.x * num3), (float) ((double) point4.x * num4));
                    point5 = new point((float) ((double) -point5.y * num4), (float) ((double) point5.y * num3));
                    _b = new point((float) ((double) _b.x * num3 - (double) _b.y * num4), (float) ((double) _b.x * num4 + (double) _b.y * num3));
                }
                if (_vOrigin != (point) null)
                {
                    point point6 = point4 * 0.5 + point5 * 0.5;
                    _vOrigin.x = -(_b.x + point6.x);
                    _vOrigin.y = -(_b.y + point6.y);
                }
                _b.x += _item.x;
                _b.y += _item.y;
                return new point[4]
                {
                    _b,
                    _b + point4,
                    _b + point4 + point5,
                    _b + point5
                };
            }
            if (_item is GMRSequenceGraphic gmrSequenceGraphic)
            {
                GMSequence sequenceId = gmrSequenceGraphic.sequenceId;
                rect _sequenceArea;
                // A SequenceCanvas gadget supplies the area at the item's scale; otherwise the
                // area is derived from the item alone.
                if (_gadget is SequenceCanvas gadget)
                    _sequenceArea = RoomSequenceHelper.GetSequenceArea(gadget, gmrSequenceGraphic.scaleX, gmrSequenceGraphic.scaleY);
                else
                    _sequenceArea = RoomSequenceHelper.GetSequenceArea(gmrSequenceGraphic);
                float w = _sequenceArea.w;
                float h = _sequenceArea.h;
                // The edges use absolute scales so that extents stay positive, while the corner
                // offset uses signed scales plus the sequence area's own x/y offset.
                point point7 = new point(w * Math.Abs(gmrSequenceGraphic.scaleX), 0.0f);
                point point8 = new point(0.0f, h * Math.Abs(gmrSequenceGraphic.scaleY));
                point _b = new point(-(sequenceId.xorigin * gmrSequenceGraphic.scaleX + _sequenceArea.x), -(sequenceId.yorigin * gmrSequenceGraphic.scaleY + _sequenceArea.y));
                float rotation = gmrSequenceGraphic.rotation;
                if ((double) rotation != 0.0)
                {
                    float radians = MathHelper.DegreesToRadians(-rotation);
                    double num5 = Math.Cos((double) radians);
                    double num6 = Math.Sin((double) radians);
                    point7 = new point((float) ((double) point7.x * num5), (float) ((double) point7.x * num6));
                    point8 = new point((float) ((double) -point8.y * num6), (float) ((double) point8.y * num5));
                    _b = new point((float) ((double) _b.x * num5 - (double) _b.y * num6), (float) ((double) _b.x * num6 + (double) _b.y * num5));
                }
                if (_vOrigin != (point) null)
                {
                    point point9 = point7 * 0.5 + point8 * 0.5;
                    _vOrigin.x = -(_b.x + point9.x);
                    _vOrigin.y = -(_b.y + point9.y);
                }
                _b.x += _item.x;
                _b.y += _item.y;
                return new point[4]
                {
                    _b,
                    _b + point7,
                    _b + point7 + point8,
                    _b + point8
                };
            }
            if (_item is GMRParticleSystem gmrParticleSystem)
            {
                GMParticleSystem particleSystemId = gmrParticleSystem.particleSystemId;
                float minX = 0.0f;
                float minY = 0.0f;
                float maxX = 0.0f;
                float maxY = 0.0f;
                // After this call the origin is measured from the minimum corner of the bounds.
                // This branch never writes _vOrigin.
                particleSystemId.GetBounds(out minX, out minY, out maxX, out maxY, MinParticleBoundsSize);
                point point10 = new point(Math.Abs(maxX - minX) * gmrParticleSystem.scaleX, 0.0f);
                point point11 = new point(0.0f, Math.Abs(maxY - minY) * gmrParticleSystem.scaleY);
                float num7 = (particleSystemId.xorigin - minX) * gmrParticleSystem.scaleX;
                float num8 = (particleSystemId.yorigin - minY) * gmrParticleSystem.scaleY;
                point _b = new point(-num7, -num8);
                float rotation = gmrParticleSystem.rotation;
                if ((double) rotation != 0.0)
                {
                    float radians = MathHelper.DegreesToRadians(-rotation);
                    double num9 = Math.Cos((double) radians);
                    double num10 = Math.Sin((double) radians);
                    point10 = new point((float) ((double) point10.x * num9), (float) ((double) point10.x * num10));
                    point11 = new point((float) ((double) -point11.y * num10), (float) ((double) point11.y * num9));
                    _b = new point((float) ((double) _b.x * num9 - (double) _b.y * num10), (float) ((double) _b.x * num10 + (double) _b.y * num9));
                }
                _b.x += _item.x;
                _b.y += _item.y;
                return new point[4]
                {
                    _b,
                    _b + point10,
                    _b + point10 + point11,
                    _b + point11
                };
            }
            // A text item's box comes from its mapped gadget. A missing or null gadget falls
            // through to the default box.
            if (_item is GMRTextItem gmrTextItem && TextItemGadgetMap.TryGetValue(gmrTextItem, out global::RoomEditor.TextItemGadget textItemGadget) && textItemGadget != null)
                return textItemGadget.GetItemOBB(_vOrigin);
        }
        catch (Exception ex)
        {
            Log.WriteLine(eLog.Critical, "RoomItemHelper.CalculateItemArea : " + ex.Message);
            // The diagnostic line names the item, its owner and, for sprite-based items, the
            // sprite adapter details, and the method then returns the fallback box instead of
            // rethrowing.
            string _line = $"  item:{_item?.GetType().FullName} '{_item?.name}' owner:'{_item?.OwnerResource?.name}'";
            GMSprite gmSprite = (GMSprite) null;
            if (_item is GMRInstance gmInstance)
                gmSprite = gmInstance.SpriteResource;
            else if (_item is GMRSpriteGraphic spriteGraphic)
                gmSprite = spriteGraphic.spriteId;
            if (gmSprite != null)
            {
                GMSpriteAdapter spriteAdapter = gmSprite.adapter<GMSpriteAdapter>();
                _line += $" sprite:'{gmSprite.name}' adapter:{spriteAdapter}\n {gmSprite.adapterTypeInfo} ; {typeof (GMSpriteAdapter).AssemblyQualifiedName}";
            }
            Log.WriteLine(eLog.Critical, _line);
        }
        // Unhandled item kinds and failures get a 16x16 box at the item's position, or at (0,0)
        // when the item is null.
        float num = _item != null ? _item.x : 0.0f;
        float num11 = _item != null ? _item.y : 0.0f;
        return new point[4]
        {
            new point(num, num11),
            new point(num + 16f, num11),
            new point(num + 16f, num11 + 16f),
            new point(num, num11 + 16f)
        };
    }

    public static point GetAnchorPos(eOrigin _anchor, rect _parentRect)
    {
        // The anchor's numeric value is read as a 3x3 grid: the remainder selects left, centre or
        // right, and the quotient selects top, middle or bottom. Example: value 5 gives column 2
        // and row 1, which is (right, top + h/2).
        int num1 = (int) _anchor % 3;
        int num2 = (int) _anchor / 3;
        float _x;
        switch (num1)
        {
            case 0:
                _x = _parentRect.left;
                break;
            case 1:
                _x = _parentRect.left + _parentRect.w * 0.5f;
                break;
            default:
                _x = _parentRect.right;
                break;
        }
        float _y;
        switch (num2)
        {
            case 0:
                _y = _parentRect.top;
                break;
            case 1:
                _y = _parentRect.top + _parentRect.h * 0.5f;
                break;
            default:
                _y = _parentRect.bottom;
                break;
        }
        return new point(_x, _y);
    }

    /// <summary>
    /// This is the inverse of ParentOffsetToRoomPos. Example: anchor value 1 on a parent with left
    /// 0 and width 100 gives anchor x = 50, so a room x of 70 becomes an offset of 20.
    /// </summary>
    public static point RoomPosToParentOffset(
        float _xpos,
        float _ypos,
        eOrigin _anchor,
        rect _parentRect)
    {
        point anchorPos = GetAnchorPos(_anchor, _parentRect);
        float _x = _xpos - anchorPos.x;
        float _y = _ypos - anchorPos.y;
        return new point(_x, _y);
    }

    public static point ParentOffsetToRoomPos(
        float _xoffset,
        float _yoffset,
        eOrigin _anchor,
        rect _parentRect)
    {
        // The anchor is recomputed from the current parent rectangle, so a stored offset follows
        // the parent when it moves or resizes.
        point anchorPos = GetAnchorPos(_anchor, _parentRect);
        float _x = anchorPos.x + _xoffset;
        float _y = anchorPos.y + _yoffset;
        return new point(_x, _y);
    }
}
