/*
 * Computes room-editor geometry for placed items: each item type's size, scale, origin and
 * rotation, the four corners of its box, axis-aligned bounds of those corners, and
 * point-in-polygon and polygon-overlap tests on such corner arrays. CalculateItemArea does most of
 * the work. It builds an offset to the first corner and two edge vectors per item type, rotates
 * all three by the negated rotation, then moves them to the item position; CalculateItemAABB feeds
 * those corners into CalculateAABounds. Text items are measured through gadgets looked up in the
 * shared static TextItemGadgetMap, and an item without an entry falls back to default values. The
 * anchor helpers convert between room positions and offsets from one of nine anchor points on a
 * parent rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoomEditor;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    public static class RoomItemHelper
    {          
        /// <summary>
        /// Fallback box size used when an item has no sprite or gadget to measure, and for the
        /// default square that CalculateItemArea returns when nothing else applies.
        /// </summary>
        private const int DefaultSpriteWidth = 16;
        private const int DefaultSpriteHeight = 16;

        /// <summary>
        /// Passed as the minimum-size argument to GMParticleSystem.GetBounds when CalculateItemArea
        /// builds a particle system's box.
        /// </summary>
        public const int MinParticleBoundsSize = 32;

        #region  Helpers

        // Helper function to check if a point is within a polygon
        public static bool IsPointWithinPoly(point _point, point[] _vertices)
        {
            // A null array or fewer than three vertices cannot enclose anything, so the result is
            // false.
            if (_vertices == null)
                return false;
            int len             = _vertices.Length;
            if (len < 3)
                return false;
            // The winding of the first three vertices is the reference. The point is inside only
            // if it lies on that same side of every edge, so the test assumes a convex polygon.
            // For the square (0,0),(1,0),(1,1),(0,1) the reference is true, and (0.5,0.5) gives
            // 0.5 >= 0 against edge (0,0)-(1,0), so it passes that edge.
            bool chiralityRef    = AreVerticesClockwise(_vertices[0], _vertices[1], _vertices[2]);

            for (int i = 0; i < len; i++)
            {
                point current   = _vertices[i];
                // The modulo wraps the last vertex back to the first, so the closing edge is also
                // tested.
                point next      = _vertices[(i + 1) % len];

                // Check if the point is on the right side of the edge
                if (AreVerticesClockwise(current, next, _point) != chiralityRef)
                    return false;
            }

            return true;
        }

        // Helper function to check if _vertices a-b-c are clockwise
        public static bool AreVerticesClockwise(point _a, point _b, point _c)
        {
            // This is the expanded 2D cross product (b-a)x(c-a), twice the signed area of the
            // triangle. Collinear points give 0 and count as true, so a point on an edge of a
            // true-wound polygon counts as inside. With y pointing down, as on screen, a positive
            // value is a clockwise turn.
            return _b.x * _c.y - _b.y * _c.x - _a.x * _c.y + _a.y * _c.x + _a.x * _b.y - _a.y * _b.x >= 0;
        }

        /// <summary>
        /// Polygons overlap when either one holds the other's first vertex, and otherwise when no
        /// edge of either polygon has the whole other polygon strictly on its far side. Null or
        /// fewer than three vertices in either array means no overlap.
        /// </summary>
        public static bool DoPolysOverlap(point[] _a, point[] _b)
        {
            if(_a == null || _b == null)
                return false;

            // Get the number of vertices for each polygon
            int len1 = _a.Length;
            int len2 = _b.Length;

             if (len1 < 3 || len2 < 3)
                return false;

            // Check if the first point of _a polygon is inside _b polygon
            if (IsPointWithinPoly(_a[0], _b))
            {
                // The containment checks catch a polygon lying wholly inside the other, where no
                // edge of one crosses the other.
                return true;
            }

            // Check if the first point of _b polygon is inside _a polygon
            if (IsPointWithinPoly(_b[0], _a))
            {
                return true;
            }

            // Check for edge intersections using the separating axis theorem (SAT)
            for (int i = 0; i < len1; i++)
            {
                point a1  = _a[i];
                point a2  = _a[(i + 1) % len1];
                // The third vertex tells IsSeparatingAxis which side of edge a1-a2 the polygon
                // itself lies on.
                point a3  = _a[(i + 2) % len1];

                // Check if the axis defined by vertices (a1, a2, a3) separates _a and _b
                if (IsSeparatingAxis(a1, a2, a3, _b))
                {
                    return false;     // No overlap if an axis separates the polygons
                }
            }

            // Edges of the second polygon are tested the same way, because a separating edge can
            // belong to either polygon.
            for (int i = 0; i < len2; i++)
            {
                point b1    = _b[i];
                point b2    = _b[(i + 1) % len2];
                point b3    = _b[(i + 2) % len2];

                if (IsSeparatingAxis(b1, b2, b3, _a))
                {
                    return false;
                }
            }

            // If no separating axis is found, the polygons overlap
            return true;
        }

        // Helper function to check if an axis separates a polygon
        public static bool IsSeparatingAxis(point _a1, point _a2, point _a3, point[] _b)
        {
            // Calculate the normal of the axis
            point axis = new point(-(_a2.y - _a1.y), _a2.x - _a1.x);

            // Check the side of each vertice relative to the axis
            bool side1 = axis.x * (_a3.x - _a1.x) + axis.y * (_a3.y - _a1.y) >= 0;

            // axis is the edge direction turned by 90 degrees, and each dot product gives the side
            // of a point relative to the edge line. For edge (0,0)->(1,0), axis is (0,1), so
            // a3=(1,1) gives 1 (side true) and a vertex (0,-1) gives -1 (side false). The method
            // returns true only when every vertex of _b is on the side opposite a3, and an empty
            // _b also returns true. A vertex on the edge line gives 0, which counts as side true.
            foreach (point vertex in _b)
            {
                bool side2 = axis.x * (vertex.x - _a1.x) + axis.y * (vertex.y - _a1.y) >= 0;

                // If a vertice has the same side of a _vertices for a vector, it means the axis doesn't separate the polygon
                if (side1 == side2)
                    return false;
            }

            return true;
        }
    
        /// <summary>
        /// Passes no gadget, so a sequence graphic is measured from the item itself rather than a
        /// canvas. _vOrigin, if given, is filled as a side effect, and a null or empty corner array
        /// yields a null rect.
        /// </summary>
        public static rect CalculateItemAABB(GMRItem _item, point _vOrigin = null)
        {
            return CalculateAABounds(CalculateItemArea(null, _item, _vOrigin));
        }
        
        /// <summary>
        /// Returns null for a null or empty array. Otherwise it returns the min/max of all x and y
        /// values, passed as left, top, right, bottom. For corners (2,5),(8,1),(6,9) the result is
        /// l=2, t=1, r=8, b=9.
        /// </summary>
        public static rect CalculateAABounds(point[] pts)
        {
            if(pts != null && pts.Any())
            {
                // Starting at the opposite extremes means the first point sets all four values.
                float l = float.MaxValue;
                float t = float.MaxValue;
                float r = float.MinValue;
                float b = float.MinValue;
                foreach(point v in pts)
                {
                    l = Math.Min(v.x, l);
                    r = Math.Max(v.x, r);
                    t = Math.Min(v.y, t);
                    b = Math.Max(v.y, b);
                }
                return new rect(l, t, r, b);
            }
            return null;
        }
        
        /// <summary>
        /// Collects unrotated size, scale, origin and rotation for one item. Size falls back to
        /// 16x16 whenever no branch sets it: an instance without a sprite, a text item without a
        /// gadget, or an unhandled type. Scale stays (1,1), origin (0,0) and rotation 0 unless the
        /// branch sets them.
        /// </summary>
        public static RoomItemProperties GetItemProperties(GMRItem _item)
        {
            point vItemSize     = null;
            point vScale        = new point(1, 1);
            point vOrigin       = new point(0, 0);
            float rotation      = 0;

            if(_item is GMRGraphic graphic)
            {
                vItemSize       = new point(graphic.w, graphic.h);
                // graphic doesn't need scale or rotation, only sprites do
            }
            else if(_item is GMRSpriteGraphic sprGfx)
            {
                GMSprite? sprite    = sprGfx.spriteId;
                vItemSize           = new point(sprite.width, sprite.height);
                vScale.x            = sprGfx.scaleX;
                vScale.y            = sprGfx.scaleY;
                // Origin comes from the sprite's GMSpriteAdapter, not from the sprite's own
                // xorigin/yorigin that CalculateItemSize reads.
                vOrigin.x           = sprite.adapter<GMSpriteAdapter>().xorigin;
                vOrigin.y           = sprite.adapter<GMSpriteAdapter>().yorigin;
                rotation            = sprGfx.rotation;
            }
            else if(_item is GMRInstance instance)
            {
                GMSprite? sprite    = instance.SpriteResource;
                if(sprite != null)
                {
                    vItemSize       = new point(sprite.width, sprite.height);
                    vOrigin.x       = sprite.adapter<GMSpriteAdapter>().xorigin;
                    vOrigin.y       = sprite.adapter<GMSpriteAdapter>().yorigin;
                }
                vScale.x            = instance.scaleX;
                vScale.y            = instance.scaleY;
                rotation            = instance.rotation;
            }
            else if(_item is GMRSequenceGraphic seqGfx)
            {
                GMSequence? sequence = seqGfx.sequenceId;
                rect area            = RoomSequenceHelper.GetSequenceArea(sequence);
                vItemSize            = new point(area.w, area.h);
                // The origin is made relative to the area's top-left corner. A sequence with
                // xorigin 0 whose area starts at left -32 gets origin x 32.
                vOrigin.x            = sequence.xorigin - area.left;
                vOrigin.y            = sequence.yorigin - area.top;
                vScale.x             = seqGfx.scaleX;
                vScale.y             = seqGfx.scaleY;
                rotation             = seqGfx.rotation;
            }
            else if(_item is GMRTextItem textItem)
            {
                // Without a registered gadget the text item keeps the 16x16 default size and a
                // (0,0) origin, but its scale and rotation are still read.
                TextItemGadgetMap.TryGetValue(textItem, out TextItemGadget gad);
                if(gad != null)
                {
                    vItemSize  = gad.GetTextArea();
                    // The origin position depends on the measured text size, so it can only be
                    // computed after GetTextArea.
                    textItem.GetOriginPos(vItemSize.x, vItemSize.y, out float posx, out float posy);
                    vOrigin    = new point(posx, posy);
                }
                vScale.x  = textItem.scaleX;
                vScale.y  = textItem.scaleY;
                rotation  = textItem.rotation;
            }

            return new(vItemSize ?? new point(DefaultSpriteWidth, DefaultSpriteHeight), vScale, vOrigin, rotation);
        }

        /// <summary>
        /// Returns the unscaled, unrotated size. If _vCentreOrigin is given, it receives the
        /// origin's offset from the box centre. A 32x16 sprite with origin (0,0) returns (32,16)
        /// and sets _vCentreOrigin to (-16,-8).
        /// </summary>
        public static point CalculateItemSize(GMRItem _item, point _vCentreOrigin)
        {
            point vItemSize     = null;
            point vItemOrigin   = null;

            if(_item is GMRSpriteGraphic sprGfx)
            {
                GMSprite? sprite  = sprGfx.spriteId;
                if(sprite != null)
                {
                    vItemSize     = new point(sprite.width , sprite.height);
                    // This reads the sprite's own xorigin/yorigin, unlike GetItemProperties, which
                    // goes through the adapter.
                    vItemOrigin   = new point(sprite.xorigin , sprite.yorigin);
                }
            }
            else if(_item is GMRInstance instance)
            {
                GMSprite? spriteRs  = instance.SpriteResource;
                if(spriteRs != null)
                {
                    vItemSize     = new point(spriteRs.width , spriteRs.height);
                    vItemOrigin   = new point(spriteRs.xorigin , spriteRs.yorigin);
                }
            }
            else if(_item is GMRSequenceGraphic seqGfx)
            {
                GMSequence? sequence  = seqGfx.sequenceId;
                if(sequence != null)
                {
                    rect area               = sequence.adapter<GMSequenceAdapter>().GetSequenceArea(null);
                    // A sequence returns straight away, with its origin measured from the centre
                    // of the sequence area instead of from half its size.
                    _vCentreOrigin?.Set(sequence.xorigin - area.CentreH, sequence.yorigin - area.CentreV);
                    return new point(area.w , area.h);
                }
            }
            else if(_item is GMRTextItem textItem)
            {
                // The text is measured with 0,0 as the width and height arguments.
                vItemSize = TextItemGadget.GetTextItemArea(textItem, 0, 0);
                textItem.GetOriginPos(vItemSize.x, vItemSize.y, out float posx, out float posy);
                vItemOrigin    = new point(posx, posy);
            }

            if(vItemSize != null)
            {
                if(vItemOrigin != null)
                {
                    _vCentreOrigin?.Set(vItemOrigin.x - (vItemSize.x * 0.5f), vItemOrigin.y - (vItemSize.y * 0.5f));
                }
                return vItemSize;
            }
            // This is the same 16x16 as the default constants. _vCentreOrigin is left as it was,
            // including for GMRGraphic items, which have no branch here.
            return new point(16, 16);
        }
        
        /// <summary>
        /// Returns the item's layout size after scale and rotation, for use with the available
        /// _width/_height. Ignored items measure as zero. Unhandled types keep width and height 0,
        /// so without aspect adjustment they also measure 0x0.
        /// </summary>
        public static point MeasureItemSize(GMRItem _item, float _width, float _height)
        {
            if (_item.ignore)
                return new point(0.0f, 0.0f);

            float width     = 0;
            float height    = 0;
            float scaleX    = 1;
            float scaleY    = 1;
            float rotation  = 0;

            if(_item is GMRSpriteGraphic sprGfx)
            {
                GMSprite? sprite  = sprGfx.spriteId;
                if(sprite != null)
                {
                    width = sprite.width;
                    height = sprite.height;
                }
                scaleX = sprGfx.scaleX;
                scaleY = sprGfx.scaleY;
                rotation = sprGfx.rotation;
            }
            else if(_item is GMRInstance instance)
            {
                GMSprite? spriteRs  = instance.SpriteResource;
                if(spriteRs != null)
                {
                    width = spriteRs.width;
                    height = spriteRs.height;
                }
                scaleX = instance.scaleX;
                scaleY = instance.scaleY;
                rotation = instance.rotation;
            }
            else if(_item is GMRSequenceGraphic seqGfx)
            {
                GMSequence? sequence  = seqGfx.sequenceId;
                if(sequence != null)
                {
                    rect area               = sequence.adapter<GMSequenceAdapter>().GetSequenceArea(null);
                    width = area.w;
                    height = area.h;
                }
                scaleX = seqGfx.scaleX;
                scaleY = seqGfx.scaleY;
                rotation = seqGfx.rotation;
            }
            else if(_item is GMRTextItem txtItem)
            {
                // Only a stretched dimension passes the available space to the text measurement;
                // the other dimension passes 0.
                float wd    = txtItem.flexProperties.stretchWidth ? _width  : 0;
                float ht    = txtItem.flexProperties.stretchHeight? _height : 0;
                var area    = TextItemGadget.GetTextItemArea(txtItem, wd, ht);
                width       = area.x;
                height      = area.y;

                scaleX = txtItem.scaleX;
                scaleY = txtItem.scaleY;
                rotation = txtItem.rotation;
            }

            var flex = _item.flexProperties;
            if (flex != null)
            {
                // Rotation isn't supported while we stretch the items
                if (flex.stretchWidth || flex.stretchHeight)
                {
                    rotation    = 0.0f;
                }
            }

            // Scale is applied before rotation. A negative scale gives a negative extent here,
            // which the Abs calls below make positive again.
            float sx    = width  * scaleX;
            float sy    = height * scaleY;

            point finalSize;
            if(rotation == 0)
                finalSize   = new point(Math.Abs(sx), Math.Abs(sy));
            else
            {
                // Rotation is negated before conversion, matching CalculateItemArea. For a 32x16
                // item turned 90 degrees, cos is 0 and sin is -1, so vScaleX is (0,-32) and
                // vScaleY is (16,0), which gives a 16x32 box.
                double radians      = MathHelper.DegreesToRadians(-rotation);
                point vScaleX       = new point((float)(sx * Math.Cos(radians)), (float)(sx * Math.Sin(radians)));
                point vScaleY       = new point((float)(-sy * Math.Sin(radians)), (float)(sy * Math.Cos(radians)));
                // For a rotated bounding box, we calculate the width and height as the combined projection
                float finalWidth    = Math.Abs(vScaleX.x) + Math.Abs(vScaleY.x);
                // Each side of the axis-aligned box is the sum of the absolute projections of both
                // rotated edges on that axis.
                float finalHeight   = Math.Abs(vScaleX.y) + Math.Abs(vScaleY.y);
                finalSize           = new point(finalWidth, finalHeight);
            }

            // Adjust togther for aspect ratio
            if(flex != null && flex.keepAspect)
            {
                // Aspect is only enforced while stretching, and only for items whose parent is a
                // GMRFlexPanel. Wrapped text items fall into the empty branch and keep their
                // measured size.
                if(flex.stretchWidth || flex.stretchHeight)
                {
                    if(_item is GMRTextItem t && t.wrap == true)
                    {
                    }
                    else if(_item.parent is GMRFlexPanel panel)
                    {
                        // A panel dimension with unit Auto limits the item to the smaller of its
                        // measured size and the available space. Otherwise the full available
                        // space is used.
                        bool adjWidth   = panel.width.unit  == eYGUnit.Auto;
                        bool adjHeight  = panel.height.unit == eYGUnit.Auto;
                        float maxWidth  = adjWidth  ? Math.Min(finalSize.x, _width)  : _width;
                        float maxHeight = adjHeight ? Math.Min(finalSize.y, _height) : _height;
                            
                        // The aspect ratio comes from the unscaled base size, not from finalSize.
                        float aspect    = width / height;

                        // we are going for the smaller tile for max size
                        bool bLessW     = true;

                        // with one auto dim and no wrap on the text item can just be forced to match the aspect
                        if(adjWidth && adjHeight)
                        {
                            float maxAspect = (maxWidth / maxHeight);
                            // When both dimensions are Auto, an item relatively wider than the
                            // available box is width-limited. With aspect 2, maxWidth 50 and
                            // maxHeight 32, maxAspect is 1.5625, so bLessW is true and the height
                            // becomes 50/2 = 25.
                            bLessW          = aspect > maxAspect;
                        }
                        else if(adjWidth)
                        {
                            // only height is stretched so just set its aspect explicitly 
                            finalSize.x = Math.Abs(_height * aspect);
                            // bLessW is false here, so the else branch below writes x again as
                            // maxHeight*aspect. maxHeight equals _height in this case, so the
                            // value does not change.
                            bLessW      = false;
                        }
                        else if(adjHeight)
                        {
                            // only width is stretched so just set its aspect explicitly 
                            finalSize.y = Math.Abs(_width / aspect);
                        }

                        if (bLessW)
                        {
                            // When only height is Auto, maxWidth equals _width, so this write
                            // repeats the value set just above.
                            finalSize.y = Math.Abs(maxWidth / aspect); ;
                        }
                        else
                        {
                            finalSize.x = Math.Abs(maxHeight * aspect);
                        }
                    }
                }
            }

            return finalSize;
        }

        /// <summary>
        /// Returns the four corners of the item's box in the order: offset corner, +X edge, +X+Y,
        /// +Y edge. If _vOrigin is given, it receives the item position minus the box centre, that
        /// is, the origin measured from the centre. Particle systems leave _vOrigin untouched. A
        /// missing text gadget, an unhandled type, a null item or any exception ends in a 16x16
        /// square at the item position, or at (0,0) for a null item.
        /// </summary>
        public static point[] CalculateItemArea(GUIBase _gadget, GMRItem _item, point _vOrigin = null)
        {
            try
            {
                if(_item is GMRGraphic graphic)
                {
                    if(_vOrigin != null)
                    {
                        // A graphic's position is its top-left corner, so its origin sits half its
                        // size before the centre.
                        _vOrigin.x  = graphic.w * -0.5f;
                        _vOrigin.y  = graphic.h * -0.5f;
                        // graphic doesn't need scale or rotation, only sprites do
                    }
                    return new point[4] {
                        new point(_item.x, _item.y),
                        new point(_item.x + graphic.w, _item.y),
                        new point(_item.x + graphic.w, _item.y + graphic.h) ,
                        new point(_item.x , _item.y + graphic.h)
                    };
                }
                else if(_item is GMRSpriteGraphic sprGfx)
                {
                    GMSprite sprite = sprGfx.spriteId;
                    point vXAxis    = new point(sprGfx.scaleX * sprite.width, 0);
                    point vYAxis    = new point(0, sprGfx.scaleY * sprite.height);
                    // The offset from the item position to the first corner is the negated origin
                    // times scale. A 32x32 sprite with origin (16,16) at (100,100) gets corners
                    // (84,84), (116,84), (116,116), (84,116), and _vOrigin becomes (0,0).
                    point vOffset   = new point( -sprite.adapter<GMSpriteAdapter>().xorigin * sprGfx.scaleX, -sprite.adapter<GMSpriteAdapter>().yorigin * sprGfx.scaleY);
                    
                    float radians   = sprGfx.rotation;
                    if (radians != 0)
                    {
                        radians         = MathHelper.DegreesToRadians(-radians);
                        double cos      = Math.Cos(radians);
                        double sin      = Math.Sin(radians);
                        vXAxis.Set((float)(vXAxis.x * cos)               , (float)(vXAxis.x * sin));
                        // The edge vectors and the corner offset are rotated about the item
                        // position, so the rotation pivots on the origin.
                        vYAxis.Set((float)(-vYAxis.y * sin)              , (float)(vYAxis.y * cos));
                        vOffset.Set((float)(vOffset.x * cos - vOffset.y * sin), (float)(vOffset.x * sin + vOffset.y * cos));
                    }

                    // this is an oriented bounding box
                    if(_vOrigin != null)
                    {
                        point vCentre = ((vXAxis * 0.5f) + (vYAxis * 0.5f));
                        // vOffset + vCentre is the box centre relative to the position; negating
                        // it gives the origin relative to the centre.
                        _vOrigin.x    = -(vOffset.x + vCentre.x);
                        _vOrigin.y    = -(vOffset.y + vCentre.y);
                    }

                    // Translation to room space happens after _vOrigin is computed, so _vOrigin
                    // stays relative.
                    vOffset.x   += sprGfx.x;
                    vOffset.y   += sprGfx.y;

                    return new point[] {
                        vOffset,
                        vOffset + vXAxis,
                        vOffset + vXAxis + vYAxis,
                        vOffset + vYAxis
                    };
                }
                else if(_item is GMRInstance instance)
                {
                    GMSprite? spriteRs  = instance.SpriteResource;
                    point vXAxis        = (spriteRs != null)
                                        ? new point(instance.scaleX * spriteRs.width, 0)
                                        : new point(instance.scaleX * DefaultSpriteWidth, 0);
                    point vYAxis        = (spriteRs != null)
                                        ? new point(0, instance.scaleY * spriteRs.height)
                                        : new point(0, instance.scaleY * DefaultSpriteHeight);
                    // Without a sprite, the instance gets a 16x16 box scaled by the instance
                    // scale, with its first corner at the instance position.
                    point vOffset       = (spriteRs != null)
                                        ? new point(- spriteRs.adapter<GMSpriteAdapter>().xorigin * instance.scaleX, - spriteRs.adapter<GMSpriteAdapter>().yorigin * instance.scaleY)
                                        : new point(0, 0);
                    
                    if (instance.rotation != 0)
                    {
                        float radians   = MathHelper.DegreesToRadians(-instance.rotation);
                        double cos      = Math.Cos(radians);
                        double sin      = Math.Sin(radians);
                        vXAxis.Set((float)(vXAxis.x * cos), (float)(vXAxis.x * sin));
                        vYAxis.Set((float)(-vYAxis.y * sin), (float)(vYAxis.y * cos));
                        vOffset.Set((float)(vOffset.x * cos - vOffset.y * sin), (float)(vOffset.x * sin + vOffset.y * cos));
                    }

                    // this is an oriented bounding box
                    if(_vOrigin != null)
                    {
                        point vCentre = ((vXAxis * 0.5f) + (vYAxis * 0.5f));
                        _vOrigin.x    = -(vOffset.x + vCentre.x);
                        _vOrigin.y    = -(vOffset.y + vCentre.y);
                    }

                    vOffset.x   += instance.x;
                    vOffset.y   += instance.y;

                    return new point[] {
                        vOffset,
                        vOffset + vXAxis,
                        vOffset + vXAxis + vYAxis,
                        vOffset + vYAxis
                    };
                }
                else if(_item is GMRSequenceGraphic seqGfx)
                {
                    GMSequence sequence = seqGfx.sequenceId;
                    rect area;
                    // A SequenceCanvas gadget supplies the area using the item's scale; any other
                    // gadget or null measures the sequence from the item.
                    if(_gadget is SequenceCanvas canvas)
                    {
                        area            = RoomSequenceHelper.GetSequenceArea(canvas, seqGfx.scaleX, seqGfx.scaleY);
                    }
                    else
                    {
                        area            = RoomSequenceHelper.GetSequenceArea(seqGfx);
                    }

                    float w             = area.w;
                    float h             = area.h;
                    // Edge lengths use the absolute scale so the edge vectors keep their
                    // direction, while the offset below uses the signed scale together with the
                    // area's own offset.
                    point vXAxis        = new point(w * Math.Abs(seqGfx.scaleX), 0);
                    point vYAxis        = new point(0, h * Math.Abs(seqGfx.scaleY));
                    point vOffset       = new point( -(sequence.xorigin * seqGfx.scaleX + area.x), -(sequence.yorigin * seqGfx.scaleY + area.y));

                    float radians   = seqGfx.rotation;
                    if (radians != 0)
                    {
                        radians         = MathHelper.DegreesToRadians(-radians);
                        double cos      = Math.Cos(radians);
                        double sin      = Math.Sin(radians);
                        vXAxis.Set((float)(vXAxis.x * cos)               , (float)(vXAxis.x * sin));
                        vYAxis.Set((float)(-vYAxis.y * sin)              , (float)(vYAxis.y * cos));
                        vOffset.Set((float)(vOffset.x * cos - vOffset.y * sin), (float)(vOffset.x * sin + vOffset.y * cos));
                    }

                    // this is an oriented bounding box
                    if(_vOrigin != null)
                    {
                        point vCentre = ((vXAxis * 0.5f) + (vYAxis * 0.5f));
                        _vOrigin.x    = -(vOffset.x + vCentre.x);
                        _vOrigin.y    = -(vOffset.y + vCentre.y);
                    }

                    vOffset.x   += seqGfx.x;
                    vOffset.y   += seqGfx.y;

                    return new point[] {
                        vOffset,
                        vOffset + vXAxis,
                        vOffset + vXAxis + vYAxis,
                        vOffset + vYAxis
                    };
                }
                else if(_item is GMRParticleSystem rParticleSys)
                {
                    GMParticleSystem pSys = rParticleSys.particleSystemId;
                    // The bounds come back as min/max corners in the system's own space, with
                    // MinParticleBoundsSize passed as the minimum size.
                    pSys.GetBounds(out float bboxMinX, out float bboxMinY, out float bboxMaxX, out float bboxMaxY, MinParticleBoundsSize);

                    float w                     = Math.Abs(bboxMaxX - bboxMinX) * rParticleSys.scaleX;
                    float h                     = Math.Abs(bboxMaxY - bboxMinY) * rParticleSys.scaleY;

                    float originOffsetDistanceX = ((float)pSys.xorigin - bboxMinX) * rParticleSys.scaleX;
                    // These are distances from the bounds' minimum corner to the system origin,
                    // scaled. With bounds x from -10 to 30, xorigin 0 and scaleX 2, w is 80 and
                    // the first corner lies 20 left of the item x.
                    float originOffsetDistanceY = ((float)pSys.yorigin - bboxMinY) * rParticleSys.scaleY;

                    point vXAxis                = new point(w, 0);
                    point vYAxis                = new point(0, h);
                    point vOffset               =  new point( -originOffsetDistanceX, -originOffsetDistanceY);

                    float radians               = rParticleSys.rotation;
                    if (radians != 0)
                    {
                        radians                 = MathHelper.DegreesToRadians(-radians);
                        double cos              = Math.Cos(radians);
                        double sin              = Math.Sin(radians);
                        vXAxis.Set((float)(vXAxis.x * cos)            , (float)(vXAxis.x * sin));
                        vYAxis.Set((float)(-vYAxis.y * sin)           , (float)(vYAxis.y * cos));
                        vOffset.Set((float)(vOffset.x * cos - vOffset.y * sin), (float)(vOffset.x * sin + vOffset.y * cos));
                    }

                    vOffset.x   += rParticleSys.x;
                    vOffset.y   += rParticleSys.y;

                    return new point[] {
                        vOffset, 
                        vOffset + vXAxis,
                        vOffset + vXAxis + vYAxis,
                        vOffset + vYAxis
                    };
                }
                else if(_item is GMRTextItem textItem)
                {
                    TextItemGadgetMap.TryGetValue(textItem, out TextItemGadget gad);
                    if(gad != null)
                    {
                        // The gadget computes the box and fills _vOrigin itself. Without a gadget,
                        // control falls through to the default square.
                        return gad.GetItemOBB(_vOrigin);
                    }
                }
            }
            catch(Exception e)
            {
                // The item type, name, owner, and for sprite-based items the sprite name and
                // adapter type details are logged before the default square is returned.
                Log.WriteLine(eLog.Critical, $"RoomItemHelper.CalculateItemArea : {e.Message}");
                string text = $"  item:{_item?.GetType().FullName} '{_item?.name}' owner:'{_item?.OwnerResource?.name}'";
                GMSprite? sprite = null;
                if (_item is GMRInstance instance)
                {
                    sprite = instance.SpriteResource;
                }
                else if(_item is GMRSpriteGraphic spriteGfx)
                {
                    sprite = spriteGfx.spriteId;
                }
                if(sprite != null)
                {
                    GMSpriteAdapter? adapter = sprite.adapter<GMSpriteAdapter>();
                    text = $"{text} sprite:'{sprite.name}' adapter:{adapter}\n {sprite.adapter<GMSpriteAdapter>()?.GetType()} ; {typeof(GMSpriteAdapter).AssemblyQualifiedName}";
                }
                Log.WriteLine(eLog.Critical, text);
            }

            float fX            = _item?.x ?? 0;
            float fY            = _item?.y ?? 0;
            return new point[] {
                new point(fX, fY),
                new point(fX + DefaultSpriteWidth, fY),
                new point(fX + DefaultSpriteWidth, fY + DefaultSpriteHeight),
                new point(fX, fY + DefaultSpriteHeight)
            };
        }

        #endregion
        #region Hierarchy Layout

        /// <summary>
        /// Splits the anchor's integer value into a column (value mod 3) and a row (value div 3). A
        /// column or row of 0 picks left or top, 1 picks the midpoint, and anything else picks
        /// right or bottom. Value 5 gives column 2 and row 1, the right edge at mid-height.
        /// </summary>
        public static point GetAnchorPos(eOrigin _anchor, rect _parentRect)
        {
            int ax              = (int)_anchor % 3;
            int ay              = (int)_anchor / 3;
            float x             = (ax == 0)
                                ? _parentRect.left
                                : (ax == 1)
                                ? _parentRect.left + (_parentRect.w * 0.5f)
                                : _parentRect.right;
            float y             = (ay == 0)
                                ? _parentRect.top
                                : (ay == 1)
                                ? _parentRect.top + (_parentRect.h * 0.5f)
                                : _parentRect.bottom;
            
            return new point(x, y);
        }
        
        /// <param name="_parentRect">parents bounding rect</param>
        public static point RoomPosToParentOffset(float _xpos, float _ypos, eOrigin _anchor, rect _parentRect)
        {
            point anchor        = GetAnchorPos(_anchor, _parentRect);
            float xoffset       = _xpos - anchor.x;
            float yoffset       = _ypos - anchor.y;

            return new point(xoffset, yoffset);
        }
        
        /// <param name="_parentRect">parents bounding rect</param>
        public static point ParentOffsetToRoomPos(float _xoffset, float _yoffset, eOrigin _anchor, rect _parentRect)
        {
            point anchor        = GetAnchorPos(_anchor, _parentRect);
            float x             = anchor.x + _xoffset;
            float y             = anchor.y + _yoffset;
            
            return new point(x, y);
        }
    
        /// <summary>
        /// Result of GetItemProperties: unrotated size (defaulting to 16x16), scale, origin and
        /// rotation in degrees.
        /// </summary>
        public record RoomItemProperties(point size, point scale, point origin, float rotation);

        #endregion
        /// <summary>
        /// Static and shared by every caller. This class only reads it; a text item without an
        /// entry gets default size and origin in GetItemProperties and the default square in
        /// CalculateItemArea.
        /// </summary>
        internal static Dictionary<GMRTextItem, TextItemGadget> TextItemGadgetMap = new();
    }
}
