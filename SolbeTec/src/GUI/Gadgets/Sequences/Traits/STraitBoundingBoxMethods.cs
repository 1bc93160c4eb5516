/*
 * Computes the four corners of a canvas item's bounding box in transformed space, optionally
 * pushed outward, and caches the result on the item per extrusion value. Negative sizes are first
 * normalised by GetCorrectedBounds.
 */
using System;
using System.Collections.Generic;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Traits
{
    public static class STraitBoundingBoxMethods
    {
        public static polygon GetPolygon(this STraitBoundingBox _bbox, Matrix4 _matrix, float _extrusion = 0f,
                                         polygon _overwrite = null, bool _cache = true
        )
        {
            // The trait must belong to a CanvasItem, since the cache lives there; any other
            // implementation fails this cast.
            CanvasItem citem = (CanvasItem) _bbox;

            // A cached polygon is returned as is and _overwrite is ignored, so callers share that
            // instance.
            if (_cache && citem.m_polygonCache != null && citem.m_polygonCache.TryGetValue(_extrusion, out polygon cpo))
            {
                return cpo;
            }

            polygon poly = _overwrite ?? new polygon(4);

            // A zero-size box is never extruded. Its polygon is cached under key 0, even though
            // the lookup above used the requested key.
            if (_bbox.BoundingBoxWidth == 0f && _bbox.BoundingBoxHeight == 0f)
            {
                _extrusion = 0f;
            }

            float edx = 0f;
            float edy = 0f;

            if (_extrusion != 0f)
            {
                Vector3 scaleVec = _matrix.ExtractScale();

                // Extrusion is divided by the matrix scale so it comes out in transformed units.
                // For example, an extrusion of 4 with scale X of 2 moves corners by 2 before the
                // transform, and by 4 after it.
                edx = scaleVec.X == 0f ? 0f : _extrusion / scaleVec.X;
                edy = scaleVec.Y == 0f ? 0f : _extrusion / scaleVec.Y;
            }

            rect bounds = GetCorrectedBounds(_bbox);

            float[] origPos =
            {
                    bounds.x, bounds.y, bounds.right, bounds.y, bounds.right, bounds.bottom, bounds.x, bounds.bottom
            };

            point newP = new point();

            for (int i = 0; i < 4; i++)
            {
                newP.x = origPos[i * 2];
                newP.y = origPos[i * 2 + 1];

                float px = newP.x;
                float py = newP.y;

                if (_extrusion != 0f)
                {
                    // Each corner, in the order x,y; right,y; right,bottom; x,bottom, is pushed
                    // along the angle toward a point nudged diagonally away from the box,
                    // converted from degrees to radians. The sine is subtracted, so that angle is
                    // taken with y pointing up.
                    double dir = newP.Direction(new point(newP.x + (i < 3 && i > 0 ? 0.001f : -0.001f),
                                                          newP.y + (i < 2 ? -0.001f : 0.001f))) * (Math.PI / 180.0);
                    px += (float) (edx * Math.Cos(dir));
                    py -= (float) (edy * Math.Sin(dir));
                }

                CanvasItem.Transform(_matrix, ref px, ref py);
                poly.vertices[i] = new point(px, py);
            }

            if (_cache)
            {
                if (citem.m_polygonCache == null)
                {
                    citem.m_polygonCache = new Dictionary<float, polygon>(8);
                }

                citem.m_polygonCache[_extrusion] = poly;
            }

            return poly;
        }
        
        /// <summary>
        /// Negative width or height become offsets from the origin, so the rect always has
        /// non-negative size; e.g. width -10 gives x -10, w 10.
        /// </summary>
        private static rect GetCorrectedBounds(this STraitBoundingBox _bbox)
        {
            float xOff = Math.Min(0f, _bbox.BoundingBoxWidth);
            float yOff = Math.Min(0f, _bbox.BoundingBoxHeight);

            float w = Math.Abs(_bbox.BoundingBoxWidth);
            float h = Math.Abs(_bbox.BoundingBoxHeight);

            return new rect(xOff, yOff, w, h, false);
        }
    }
}
