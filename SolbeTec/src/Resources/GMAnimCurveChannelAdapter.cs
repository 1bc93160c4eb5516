/*
 * Turns a channel's control points into a cached list of sampled points and answers value lookups,
 * point edits and drawing from that list. The samples come from a centripetal Catmull-Rom spline,
 * from cubic Bezier segments built out of each point's tangent handles, or from the points
 * themselves. They are rebuilt lazily: RequireCompute starts true, SetDirty sets it again, and
 * CurvePoints, GetGraphRange and GetGraphValue call ComputePoints before reading the cache. Edits
 * change the channel's point list and then reassign it to itself. RenderCurve first sets the
 * static scale and offset that CurveToGraph relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Resources
{
    public class GMAnimCurveChannelAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Tolerance on x used to match points at a position and to step past the current point
        /// when looking for neighbours.
        /// </summary>
        public const float POINT_EPSILON = 0.001f;

        GMAnimCurveChannel m_channel;
        GMAnimCurve m_animCurve => m_channel?.Owner as GMAnimCurve;

        public bool RequireCompute { get; private set; } = true;
        /// <summary>
        /// Number of samples generated per control-point segment, so sample index divided by this
        /// gives the segment index.
        /// </summary>
        public int PointsPerSegment => m_ptsPerSegment;
        public void SetDirty() => RequireCompute = true;

        // Number of segments to compute per curve
        static int kIterations = 50;
        /// <summary>
        /// Samples per segment for Catmull-Rom curves.
        /// </summary>
        static int kIterationsPerSegment = 15;
        /// <summary>
        /// Samples per segment for Bezier curves.
        /// </summary>
        static int s_bezierIter = 30;
        int m_ptsPerSegment = 1;

        List<point> m_curvePoints;
        public List<point> CurvePoints
        {
            get
            {
                if (RequireCompute)
                    ComputePoints();
                return m_curvePoints;
            }
        }

        /// <summary>
        /// Mutable so CalculateGraphRange can fill m_tangentRange in place as a second result.
        /// </summary>
        public class SRange
        {
            public float min;
            public float max;

            public SRange(float _min, float _max)
            {
                min = _min;
                max = _max;
            }
        }

        SRange m_graphRange = new SRange(0, 1f);
        SRange m_tangentRange = new SRange(0, 1f);

        public GMAnimCurveChannelAdapter(ResourceBase _res) : base(_res)
        {
            m_channel = _res as GMAnimCurveChannel;
        }

        public SRange GetGraphRange(bool _includeTangents = false)
        {
            if (RequireCompute)
                ComputePoints();
            // Only Bezier curves have handles, so only they widen the range to the union of the
            // curve and handle extents.
            if (_includeTangents && m_animCurve.function == eAnimCurveType.Bezier2D)
                return new SRange(Math.Min(m_graphRange.min, m_tangentRange.min), Math.Max(m_graphRange.max, m_tangentRange.max));
            else
                return m_graphRange;
        }

        // Compute 2D cubic bezier curves
        static void Compute2DBezier(IReadOnlyList<CurvePoint> _pts, List<point> _outList, int _iterations)
        {
            // Sampling t from 0 up to (iterations-1)/iterations leaves out t = 1, so a shared
            // point between two segments is not emitted twice; the final point is appended after
            // the loop. With 3 points and 30 iterations that gives 2 * 30 + 1 = 61 samples. At
            // least one point is needed for Last().
            float step = 1f / _iterations;
            for (int i = 0; i < _pts.Count - 1; ++i)
            {
                CurvePoint a = _pts[i];
                CurvePoint b = _pts[i + 1];

                float p0x = a.x;
                float p0y = a.y;
                // The outgoing handle of a and the incoming handle of b are offsets, so adding
                // them to the anchors gives the two inner control points.
                float p1x = a.x + a.th1;
                float p1y = a.y + a.tv1;
                float p2x = b.x + b.th0;
                float p2y = b.y + b.tv0;
                float p3x = b.x;
                float p3y = b.y;

                for (int k = 0; k < _iterations; ++k)
                {
                    float t = k * step;
                    float t2 = t * t;
                    float t3 = t2 * t;

                    float s = 1f - t;
                    float s2 = s * s;
                    float s3 = s2 * s;

                    // Cubic Bernstein form: at t = 0.5 the weights are 1/8, 3/8, 3/8 and 1/8.
                    float x = p0x * s3 + 3f * p1x * s2 * t + 3f * p2x * s * t2 + p3x * t3;
                    float y = p0y * s3 + 3f * p1y * s2 * t + 3f * p2y * s * t2 + p3y * t3;

                    _outList.Add(new point(x, y));
                }
            }
            CurvePoint last = _pts.Last();
            _outList.Add(new point(last.x, last.y));
        }

        void ComputePoints()
        {
            // Cleared before the work, so a handler of the event raised at the end that reads
            // CurvePoints gets this result instead of recomputing.
            RequireCompute = false;

            if (m_channel.function == eAnimCurveType.CentripetalCatmullRom)
            {
                List<point> pts = m_channel.points
                    .Select(_pt => new point(_pt.x, _pt.y))
                    .ToList();
                // Extra point at the beginning and end
                pts.Insert(0, new point(m_channel.points[0].x, m_channel.points[0].y));
                // Duplicating the first and last points gives the end segments a neighbour on each
                // side; this needs at least one point.
                pts.Add(new point(m_channel.points.Last().x, m_channel.points.Last().y));

                int ipts = kIterationsPerSegment;
                m_ptsPerSegment = ipts;
                m_curvePoints = new List<point>(ipts * pts.Count);
                Curve.ComputeCentripetalCatmullRom(pts, ref m_curvePoints, ipts, false, true, true);
            }
            else if (m_channel.function == eAnimCurveType.Bezier2D)
            {
                int ipts = s_bezierIter;
                m_ptsPerSegment = ipts;
                m_curvePoints = new List<point>(1 + ipts * m_channel.points.Count);
                Compute2DBezier(m_channel.points, m_curvePoints, ipts);
            }
            else
            {
                // Points are joined by straight lines, so each point is its own sample and one
                // sample per segment keeps the index mapping in GetGraphValue direct.
                m_curvePoints = m_channel.points
                    .Select(_pt => new point(_pt.x, _pt.y))
                    .ToList();
                m_ptsPerSegment = 1;
            }

            // Also refreshes m_tangentRange as a side effect.
            m_graphRange = CalculateGraphRange(m_tangentRange);

            var adapter = m_animCurve?.adapter<GMAnimCurveAdapter>();
            adapter?.OnCurvePointsComputed.Throw();
        }

        public float GetGraphValue(float _h)
            => GetGraphValue(_h, out _, out _);

        /// <summary>
        /// Returns the curve's y at x = _h by interpolating between samples. It also gives the
        /// control-point segment the sample falls in and the parameter t within it, which the split
        /// and insert code use. With no samples it returns 0, and with one sample it returns that
        /// y, with the index left at -1.
        /// </summary>
        public float GetGraphValue(float _h, out int _pointIndex, out float _t)
        {
            _pointIndex = -1;
            _t = 0;

            if (RequireCompute)
                ComputePoints();
            if (m_curvePoints == null || m_curvePoints.Count == 0)
                return 0;

            if (m_curvePoints.Count == 1)
                return m_curvePoints[0].y;

            // Binary search to find the first curve point whose X is higher than the parameter
            int min = 0;
            // The loop shrinks [min, max] until they are adjacent and leaves mid at the lower end.
            // For sample x values 0, 0.5, 1 and _h = 0.7: mid is 1, 0.5 < 0.7 makes min 1, mid
            // stays 1 and the loop stops, so samples 1 and 2 bracket _h.
            int max = m_curvePoints.Count - 1;
            int mid = (min + max) / 2;
            while (mid != min)
            {
                if (m_curvePoints[mid].x >= _h)
                    max = mid;
                else
                    min = mid;

                mid = (min + max) / 2;
            }

            // For Bezier with 30 samples per segment, sample 45 gives segment 1.
            _pointIndex = mid / m_ptsPerSegment;

            float fCurvePointValue;

            if (mid == m_curvePoints.Count - 1)
            {
                fCurvePointValue = m_curvePoints[mid].y;
                _t = 1f;
            }
            else if (mid == 0 && m_curvePoints[0].x > _h)
            {
                fCurvePointValue = m_curvePoints[0].y;
                _t = 0;
            }
            else
            {
                // Interpolate between the curve points
                float p0x = m_curvePoints[mid].x;
                float p1x = m_curvePoints[mid + 1].x;
                // Linear weight between the two samples: (0.7 - 0.5) / (1 - 0.5) = 0.4 in the
                // example above.
                float val = (_h - p0x) / (p1x - p0x);
                fCurvePointValue = ((1 - val) * m_curvePoints[mid].y) + (val * m_curvePoints[mid + 1].y);

                // Position of the sample within its segment. Sample 45 gives pi 15, t0 15/30 and
                // t1 16/30, and _t is blended between them with the same weight as the value.
                int pi = mid - (_pointIndex * m_ptsPerSegment);
                float t0 = pi / (float)m_ptsPerSegment;
                float t1 = (pi + 1) / (float)m_ptsPerSegment;
                _t = ((1 - val) * t0) + (val * t1);
            }

            return fCurvePointValue;
        }

        SRange CalculateGraphRange(SRange _tangentRange)
        {
            // With no samples the range stays at MaxValue..MinValue.
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach(var pt in m_curvePoints)
            {
                if (pt.y < min)
                    min = pt.y;
                if (pt.y > max)
                    max = pt.y;
            }
            var ret = new SRange(min, max);

            if (m_animCurve.function == eAnimCurveType.Bezier2D && _tangentRange != null)
            {
                min = float.MaxValue;
                max = float.MinValue;
                var points = m_channel.points;
                int lastP = points.Count - 1;
                for (int i = 0; i < points.Count; ++i)
                {
                    var p = points[i];
                    // These hold the y of the incoming and outgoing handle tips. The first point's
                    // incoming handle and the last point's outgoing handle are not used by any
                    // segment, so they are skipped.
                    var th0 = p.y + p.tv0;
                    var th1 = p.y + p.tv1;
                    if (i != 0)
                    {
                        min = Math.Min(min, th0);
                        max = Math.Max(max, th0);
                    }
                    if (i != lastP)
                    {
                        min = Math.Min(min, th1);
                        max = Math.Max(max, th1);
                    }
                }
                _tangentRange.min = min;
                _tangentRange.max = max;
            }

            return ret;
        }

        public void DeleteCurvePoints(IEnumerable<int> _ptIndices)
        {
            // Removing from the highest index down keeps the lower indices still to be removed
            // valid. For {2, 1, 2} this removes 2 and then 1.
            var indicesToRemove = _ptIndices
                .Distinct()
                .OrderByDescending(_ix => _ix)
                .ToList();
            foreach (var ptIndex in indicesToRemove)
            {
                // The first and last points are never removed; the upper bound is checked against
                // the count as it shrinks.
                if (ptIndex <= 0 || ptIndex >= m_channel.points.Count - 1)
                    continue;

                m_channel.points.RemoveAt(ptIndex);
            }
            // throw point change
            m_channel.points = m_channel.points;
        }

        /// <summary>
        /// Works out, without changing the channel, the point that InsertCurvePoint would add at x
        /// = _h, clamped to [0, 1]. It returns null when the lookup does not give a segment within
        /// the point list.
        /// </summary>
        internal CurvePoint CalculateSplitPoint(float _h)
        {
            if (_h < 0)
                _h = 0;
            else if (_h > 1)
                _h = 1;
            CurvePoint newPt = null;
            var channel = m_channel;
            var points = channel.points;

            var t = 0f;
            var val = channel.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(_h, out var index, out t);
            if (index >= 0 && index < points.Count - 1)
            {
                var pt0 = points[index];
                var pt1 = points[index + 1];

                if (m_animCurve.function != eAnimCurveType.Bezier2D)
                {
                    newPt = new CurvePoint(_h, val);
                }
                else
                {
                    // The segment's four Bezier control points, built from the anchors and their
                    // handle offsets in the same way as in Compute2DBezier.
                    var p0 = new point(pt0.x, pt0.y);
                    var p1 = new point(pt0.x + pt0.th1, pt0.y + pt0.tv1);
                    var p2 = new point(pt1.x + pt1.th0, pt1.y + pt1.tv0);
                    var p3 = new point(pt1.x, pt1.y);

                    // De Casteljau subdivision at t. For p0 (0,0), p1 (0.25,0), p2 (0.75,1), p3
                    // (1,1) and t = 0.5, p02 is (0.3125,0.25) and p13 is (0.6875,0.75).
                    var p01 = (p0 * (1 - t)) + (p1 * t);
                    var p12 = (p1 * (1 - t)) + (p2 * t);
                    var p23 = (p2 * (1 - t)) + (p3 * t);
                    var p02 = (p01 * (1 - t)) + (p12 * t);
                    var p13 = (p12 * (1 - t)) + (p23 * t);
                    var pMid = (p02 * (1 - t)) + (p13 * t);

                    pMid = new point(_h, val);

                    // The new point sits on the sampled curve at (_h, val), and its handles run to
                    // p02 and p13, stored as offsets from it.
                    var th1 = p02 - pMid;
                    var th2 = p13 - pMid;

                    newPt = new CurvePoint(pMid.x, pMid.y, th1.x, th1.y, th2.x, th2.y);
                }
            }
            return newPt;
        }

        /// <summary>
        /// Splits the segment under x = _h by adding a point there and returns index + 1, the
        /// position of the new point. It returns -1 for _h outside [0, 1]. When the lookup gives no
        /// usable segment, nothing is inserted and index + 1 is still returned, for example 0 when
        /// the lookup reported -1. Passing false for _throwChange lets a caller batch several
        /// inserts before the list is reassigned.
        /// </summary>
        public int InsertCurvePoint(float _h, bool _throwChange = true)
        {
            if (_h < 0 || _h > 1f)
                return -1;

            int index = -2;
            var channel = m_channel;
            var points = channel.points;

            float t = 0;
            var val = channel.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(_h, out index, out t);
            if (index >= 0 && index < points.Count - 1)
            {
                var pt0 = points[index];
                var pt1 = points[index + 1];
                var newPt = default(CurvePoint);

                if (m_animCurve.function != eAnimCurveType.Bezier2D)
                {
                    newPt = new CurvePoint(_h, val);
                    channel.points.Insert(index + 1, newPt);
                }
                else
                {
                    var p0 = new point(pt0.x, pt0.y);
                    var p1 = new point(pt0.x + pt0.th1, pt0.y + pt0.tv1);
                    var p2 = new point(pt1.x + pt1.th0, pt1.y + pt1.tv0);
                    var p3 = new point(pt1.x, pt1.y);

                    var p01 = (p0 * (1 - t)) + (p1 * t);
                    var p12 = (p1 * (1 - t)) + (p2 * t);
                    var p23 = (p2 * (1 - t)) + (p3 * t);
                    var p02 = (p01 * (1 - t)) + (p12 * t);
                    var p13 = (p12 * (1 - t)) + (p23 * t);
                    var pMid = (p02 * (1 - t)) + (p13 * t);

                    pMid = new point(_h, val);

                    // new segments
                    var newPt0 = new CurvePoint(pt0);
                    // The neighbours' outer handles shrink to the subdivided p01 and p23, so the
                    // two new halves follow the shape of the single segment they replace.
                    newPt0.th1 = p01.x - p0.x;
                    newPt0.tv1 = p01.y - p0.y;
                    points[index] = newPt0;

                    var newPt1 = new CurvePoint(pt1);
                    newPt1.th0 = p23.x - p3.x;
                    newPt1.tv0 = p23.y - p3.y;
                    points[index + 1] = newPt1;

                    var th1 = p02 - pMid;
                    var th2 = p13 - pMid;

                    newPt = new CurvePoint(pMid.x, pMid.y, th1.x, th1.y, th2.x, th2.y);

                    channel.points.Insert(index + 1, newPt);
                }
                // Insertion can move handles, so the previous point, the new point and the next
                // point are each limited against their neighbours.
                ApplyTangentConstraints(index);
                ApplyTangentConstraints(index + 1);
                ApplyTangentConstraints(index + 2);

                // Reassigning the list to itself goes through its setter so the change is
                // signalled.
                if (_throwChange)
                    channel.points = channel.points;
                SetDirty();
            }
            return index + 1;
        }

        /// <summary>
        /// For Bezier curves, scales a point's handles down so neither reaches past the x of the
        /// neighbouring point, keeping each handle's direction. CurvePoint is a reference type, so
        /// changing thisPt changes the stored point.
        /// </summary>
        public void ApplyTangentConstraints(int ptIndex)
        {
            if (m_animCurve.function != eAnimCurveType.Bezier2D)
                return;

            var points = m_channel.points;
            var thisPt = points[ptIndex];
            // limit tangents so they don't go passed other points
            if (ptIndex > 0)
            {
                var thisTg = new point(thisPt.th0, thisPt.tv0);
                var minx = points[ptIndex - 1].x;
                // The incoming handle points left. With x = 0.5, a previous point at 0.4 and th0 =
                // -0.2, tv0 = 0.1: minms is -0.1, the ratio is 0.5, and the handle becomes (-0.1,
                // 0.05).
                var minms = Math.Max(thisTg.x, minx - thisPt.x);
                var ratio = minms > thisTg.x ? (minms / thisTg.x) : 1;
                thisPt.th0 = thisTg.x * ratio;
                thisPt.tv0 = thisTg.y * ratio;
            }
            if (ptIndex < points.Count - 1)
            {
                var thisTg = new point(thisPt.th1, thisPt.tv1);
                var maxx = points[ptIndex + 1].x;
                // Same limit for the outgoing handle, using the next point's x as the right bound.
                var maxms = Math.Min(thisTg.x, maxx - thisPt.x);
                var ratio = maxms < thisTg.x ? (maxms / thisTg.x) : 1;
                thisPt.th1 = thisTg.x * ratio;
                thisPt.tv1 = thisTg.y * ratio;
            }
        }

        /// <summary>
        /// Static, so they are shared by every adapter; RenderCurve sets them before any call to
        /// CurveToGraph.
        /// </summary>
        private static point m_graphScale;
        private static point m_graphOffset;

        private void CurveToGraph(float _px, float _py, out float _outx, out float _outy)
        {
            _outx = (_px * m_graphScale.x) + m_graphOffset.x;
            _outy = (_py * m_graphScale.y) + m_graphOffset.y;
        }

        private static GUIStyle m_anchorFrame = new GUIStyle();

        /// <summary>
        /// Renders the curve to the given area.
        /// The area is expected in Screen space pixels (post dpi-scaling).
        /// </summary>
        public void RenderCurve(rect area, float rmin, float rmax, float dpiPixelToScreenConversion, Colour _colour = null, TextureRef _lineTex = null, float _lineThick = 8.0f)
        {
            float rangeVal = rmax - rmin;
            // y is flipped so that rmax maps to area.top and rmin to area.top + area.h; curve x 0
            // maps to area.left and 1 to area.left + area.w. rmax must differ from rmin.
            m_graphScale = new point(area.w, -area.h / rangeVal);
            m_graphOffset = new point(area.left, (rmax * -m_graphScale.y) + area.top);
            m_anchorFrame.StyleName = "animcurve_anchor_frame";
            var anchorframe = m_anchorFrame;
            var anchorW = (anchorframe.Width.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion)) / 2;
            var anchorH = (anchorframe.Width.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion)) / 2;
            var col = _colour ?? new Colour(m_channel.colour);

            float sx, sy;

            var curvePts = CurvePoints;

            for (int ci = 0; ci < m_channel.points.Count; ++ci)
            {
                var p = m_channel.points[ci];

                CurveToGraph(p.x, p.y, out sx, out sy);

                // The anchor is drawn centred on the point, so it is offset by half its size.
                anchorframe.Frame.RenderFrame(sx - (anchorW * 0.5f), sy - (anchorH * 0.5f), anchorW, anchorH, col, dpiPixelToScreenConversion);
            }

            // Draw the curve
            if (_lineTex == null)
            {
                // Without a texture the samples are drawn as a plain line strip.
                var curvePrim = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineStrip, curvePts.Count + 1, "AnimCurveEditor:RenderGraph2");
                foreach (var pt in curvePts)
                {
                    CurveToGraph(pt.x, pt.y, out sx, out sy);
                    curvePrim.AddXYC(sx, sy, col);
                }
                curvePrim.End();
            }
            else
            {
                int n = curvePts.Count;
                // With a texture the samples are turned into a textured triangle strip of the
                // given thickness, with room for six vertices per sample.
                var primitive = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, n * 6, "PolyLine")
                    .SetTexture1(_lineTex);
                var tr = new rect(0f, 0f, _lineTex.width, _lineTex.height);

                {
                    Vector2[] pts = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        var pt = curvePts[i];
                        CurveToGraph(pt.x, pt.y, out sx, out sy);
                        pts[i] = new Vector2(sx, sy);
                    }

                    Scene.DrawPolyLineTextured(pts, _lineThick, col, tr, _lineTex, primitive);
                    primitive.End();
                }
            }
        }

        /// <summary>
        /// Scans for the nearest control point to the right or left of _pointX, which relies on the
        /// points being ordered by x. Stepping by the tolerance first skips a point at _pointX
        /// itself. When there is none, it returns 1 for next or 0 for previous.
        /// </summary>
        public float GetNextPrevPoint(float _pointX, bool _bNext)
        {
            const float EPSILON = POINT_EPSILON;
            float idef = _bNext ? 1f : 0f;

            if (_bNext)
            {
                _pointX += EPSILON;
                foreach(var pt in m_channel.points)
                {
                    if (pt.x > _pointX)
                        return pt.x;
                }
            }
            else
            {
                _pointX -= EPSILON;
                for (int i = m_channel.points.Count - 1; i >= 0; --i)
                {
                    var pt = m_channel.points[i];
                    if (pt.x < _pointX)
                        return pt.x;
                }
            }
            return idef;
        }

        public List<CurvePoint> GetPointsAtPosition(float _pointX)
        {
            const float EPSILON = POINT_EPSILON;
            // Collects every point within ±0.001 of _pointX, so points stacked at one x are all
            // returned.
            var retList = new List<CurvePoint>(m_channel.points.Count);
            for (int i = 0; i < m_channel.points.Count; ++i)
            {
                var pt = m_channel.points[i];
                if (Math.Abs(pt.x - _pointX) <= EPSILON)
                    retList.Add(pt);
            }
            return retList;
        }

        public bool HasPointsAtPosition(float _pointX)
        {
            const float EPSILON = POINT_EPSILON;
            for (int i = 0; i < m_channel.points.Count; ++i)
            {
                var pt = m_channel.points[i];
                if (Math.Abs(pt.x - _pointX) <= EPSILON)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each interior point's x to _offsetX + x * _scaleX; for offset 0.1 and scale 0.5, x
        /// = 0.4 becomes 0.3. The end points keep their x.
        /// </summary>
        public void OffsetAndScalePointsX(float _offsetX, float _scaleX)
        {
            if (m_channel.points.Count == 0)
                return;

            // don't offset the first & last points off the left of the grid, that really screws things up
            for (int i = 1; i < m_channel.points.Count - 1; i++)
            {
                var pt = m_channel.points[i];
                var newPt = new CurvePoint(pt, _offsetX + (pt.x * _scaleX), pt.y);
                m_channel.points[i] = newPt;
            }
            m_channel.points = m_channel.points;
        }

        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            // Builds the samples and ranges right after loading, so the first reader finds them
            // ready.
            ComputePoints();
        }
    }
}
