/*
 * Builds the four-corner polygon of a bounding box trait transformed by a matrix, optionally
 * pushed outward by an extrusion in transformed units. Results are cached on the owning
 * CanvasItem, keyed by extrusion.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Traits
{
    public static class STraitBoundingBoxMethods
    {
        /// <summary>
        /// The cache key is the extrusion alone; the matrix is not part of it. A cache hit returns
        /// the stored instance and ignores _overwrite.
        /// </summary>
        public static polygon GetPolygon(this STraitBoundingBox _bbox, Matrix4 _matrix, float _extrusion, polygon /*CanBeNull*/ _overwrite = null, bool _cache = true)
        {
            CanvasItem citem = (CanvasItem)_bbox;

            // Check for cached result first
            if (_cache && citem.m_polygonCache != null)
            {
                if (citem.m_polygonCache.TryGetValue(_extrusion, out polygon cachedResult))
                {
                    return cachedResult;
                }
            }

            // No result, process
            polygon ret = _overwrite == null ? new polygon(4) : _overwrite;

            // A zero-size box gets no extrusion, so it stays a single point and is cached under
            // key 0.
            if (_bbox.BoundingBoxWidth == 0.0f && _bbox.BoundingBoxHeight == 0.0f)
            {
                _extrusion = 0.0f;
            }

            float offset_x = 0.0f;
            float offset_y = 0.0f;
            // The extrusion is divided by the matrix scale so that after the transform it measures
            // _extrusion along each axis. Example: extrusion 4 with scale X of 2 gives offset_x 2.
            // A zero scale gives no offset on that axis.
            if (_extrusion != 0.0f)
            {
                Vector3 scale = _matrix.ExtractScale();
                offset_x = scale.X == 0.0f ? 0.0f : _extrusion / scale.X;
                offset_y = scale.Y == 0.0f ? 0.0f : _extrusion / scale.Y;
            }

            rect rect = _bbox.GetCorrectedBounds();
            float[] corners = new float[]
            {
                rect.x, rect.y,
                rect.right, rect.y,
                rect.right, rect.bottom,
                rect.x, rect.bottom
            };

            //0 is left bottom, 1 is right bottom, 2 right top, 3 left top
            var p2 = new point();
            for (int i = 0; i < 4; ++i)
            {
                p2.x = corners[i * 2];
                p2.y = corners[i * 2 + 1];

                float point_x = p2.x;
                float point_y = p2.y;

                if (_extrusion != 0.0f)
                {
                    // A tiny step from the corner, toward -x for corners 0 and 3 and toward -y for
                    // corners 0 and 1, gives the direction of the offset. Direction's result is
                    // treated as degrees and converted to radians.
                    float yOffset = (i < 2) ? -0.001f : 0.001f;
                    float xOffset = ((i == 0) || (i == 3)) ? -0.001f : 0.001f;
                    double angle = ((p2).Direction(new point(p2.x + xOffset, p2.y + yOffset))) * (Math.PI / 180.0f);
                    point_x += (float)(offset_x * Math.Cos(angle));
                    point_y -= (float)(offset_y * Math.Sin(angle));
                }

                // The offsets are applied in local space before the corner is transformed.
                CanvasItem.Transform(_matrix, ref point_x, ref point_y);

                ret.vertices[i] = new point(point_x, point_y);
            }

            // Caching
            if (_cache)
            {
                if (citem.m_polygonCache == null)
                {
                    citem.m_polygonCache = new System.Collections.Generic.Dictionary<float, polygon>(8);
                }

                citem.m_polygonCache[_extrusion] = ret;
            }

            return ret;
        }

        /// <summary>
        /// Return a rect that has a NW rotation (width and height are always equal or greater than 0).
        /// If width or height is 0, then the line is parallel with an axis.
        /// </summary>
        private static rect GetCorrectedBounds(this STraitBoundingBox _bbox)
        {
            // Normalises negative sizes. For example, a width of -10 gives x = -10 and w = 10.
            float x = Math.Min(0.0f, _bbox.BoundingBoxWidth);
            float y = Math.Min(0.0f, _bbox.BoundingBoxHeight);

            float w = Math.Abs(_bbox.BoundingBoxWidth);
            float h = Math.Abs(_bbox.BoundingBoxHeight);

            return new rect(x, y, w, h);
        }
    }
}
