/*
 * Turns SVG attribute name/value pairs into typed attribute objects, and cuts a filled shape into
 * pieces that follow a gradient. Both generators first take the union bounding box of the shape's
 * sub-paths and map it into gradient space. There they build polygons: unit-wide stripes split at
 * stop ratios for linear gradients, and polygonal rings between the focal and end circles for
 * radial ones. They map these back, clip each against the shape with ClipSubPaths and collect the
 * results. When the fill data is not of the expected gradient type, both fall back to a uniform
 * grid of triangles over the box. SampleLinearGradientPoints maps points into gradient space and
 * reads a colour from the gradient X coordinate.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SolbeTec.Core.Utils;
using Microsoft.VisualBasic.FileIO;
using SolbeTec.Controls;

namespace SolbeTec.Resources
{
    public partial class SVGFile
    {
        #region SVG attributes

        /// <summary>
        /// Matches the attribute name exactly and case-sensitively, and hands the raw value to the
        /// matching SVGAttribute type's constructor for parsing. A null result covers both a name
        /// with no case here and a value whose parse failed. "xlink:href" and "href" both produce
        /// SVGAttribute_href.
        /// </summary>
        public static SVGAttribute ParseAttribute(string _attribName, string _attribValue)
        {
            // Stays null for any name outside the switch, and that null is returned as is.
            SVGAttribute attrib = null;
            switch (_attribName)
            {
                case "id": attrib = new SVGAttribute_id(_attribValue); break;
                case "transform": attrib = new SVGAttribute_transform(_attribValue); break;

                // geometric attributes
                case "fill": attrib = new SVGAttribute_fill(_attribValue); break;
                case "fill-rule": attrib = new SVGAttribute_fill_rule(_attribValue); break;
                case "clip-rule": attrib = new SVGAttribute_clip_rule(_attribValue); break;
                case "vector-effect": attrib = new SVGAttribute_vector_effect(_attribValue); break;
                case "stroke": attrib = new SVGAttribute_stroke(_attribValue); break;
                case "stroke-linecap": attrib = new SVGAttribute_stroke_linecap(_attribValue); break;
                case "stroke-linejoin": attrib = new SVGAttribute_stroke_linejoin(_attribValue); break;
                case "stroke-miterlimit": attrib = new SVGAttribute_stroke_miterlimit(_attribValue); break;
                case "stroke-opacity": attrib = new SVGAttribute_stroke_opacity(_attribValue); break;
                case "stroke-width": attrib = new SVGAttribute_stroke_width(_attribValue); break;
                case "style": attrib = new SVGAttribute_style(_attribValue); break;
                case "cx": attrib = new SVGAttribute_cx(_attribValue); break;
                case "cy": attrib = new SVGAttribute_cy(_attribValue); break;
                case "r": attrib = new SVGAttribute_r(_attribValue); break;

                // gradient attributes
                case "fr": attrib = new SVGAttribute_fr(_attribValue); break;
                case "fx": attrib = new SVGAttribute_fx(_attribValue); break;
                case "fy": attrib = new SVGAttribute_fy(_attribValue); break;
                case "pathLength": attrib = new SVGAttribute_pathLength(_attribValue); break;

                // clip, mask & marker attributes
                case "clipPathUnits": attrib = new SVGAttribute_clipPathUnits(_attribValue); break;
                case "clip-path": attrib = new SVGAttribute_clip_path(_attribValue); break;

                // user units
                case "rx": attrib = new SVGAttribute_rx(_attribValue); break;
                case "ry": attrib = new SVGAttribute_ry(_attribValue); break;

                // shape element attributes
                case "d": attrib = new SVGAttribute_d(_attribValue); break;
                case "x": attrib = new SVGAttribute_x(_attribValue); break;
                case "y": attrib = new SVGAttribute_y(_attribValue); break;
                case "x1": attrib = new SVGAttribute_x1(_attribValue); break;
                case "x2": attrib = new SVGAttribute_x2(_attribValue); break;
                case "y1": attrib = new SVGAttribute_y1(_attribValue); break;
                case "y2": attrib = new SVGAttribute_y2(_attribValue); break;
                case "width": attrib = new SVGAttribute_width(_attribValue); break;
                case "height": attrib = new SVGAttribute_height(_attribValue); break;
                case "xlink:href": attrib = new SVGAttribute_href(_attribValue); break;
                case "href": attrib = new SVGAttribute_href(_attribValue); break;

                // aspect ratio/viewport attributes
                case "preserveAspectRatio": attrib = new SVGAttribute_preserveAspectRatio(_attribValue); break;
                case "viewBox": attrib = new SVGAttribute_viewBox(_attribValue); break;

                case "opacity": attrib = new SVGAttribute_opacity(_attribValue); break;

                // svg root stuff
                case "points": attrib = new SVGAttribute_points(_attribValue); break;

                // gradients
                case "gradientUnits": attrib = new SVGAttribute_gradientUnits(_attribValue); break;
                case "gradientTransform": attrib = new SVGAttribute_gradientTransform(_attribValue); break;
                case "spreadMethod": attrib = new SVGAttribute_spreadMethod(_attribValue); break;
                case "offset": attrib = new SVGAttribute_offset(_attribValue); break;
                case "stop-color": attrib = new SVGAttribute_stop_color(_attribValue); break;
                case "stop-opacity": attrib = new SVGAttribute_stop_opacity(_attribValue); break;
            }
            // An attribute whose own parse failed is dropped, so every non-null result has
            // parseSucceeded true.
            if ((attrib != null) && attrib.parseSucceeded == false)
            {
                return null;
            }
            return attrib;
        }

        #endregion // SVG attributes)

        #region shape generation



        // we generate gradients in sections which correspond to the outlines of '1'
        // then chop all of those into the shapes

        public static List<SubPath> GenerateLinearGradientSubpaths(FillStyleData _fillStyleData, Matrix4 _fillMatrix, Matrix4 _gradMatrix, List<SubPath> _shapeSubPaths)
        {
            // Every generated piece is bounded by the union bounding box of all shape sub-paths.
            // _shapeSubPaths must hold at least one entry, because element 0 seeds the box.
            float minX = _shapeSubPaths[0].minX;
            float minY = _shapeSubPaths[0].minY;
            float maxX = _shapeSubPaths[0].maxX;
            float maxY = _shapeSubPaths[0].maxY;

            for (int i = 1; i < _shapeSubPaths.Count; i++)
            {
                if (minX > _shapeSubPaths[i].minX) minX = _shapeSubPaths[i].minX;
                if (minY > _shapeSubPaths[i].minY) minY = _shapeSubPaths[i].minY;
                if (maxX < _shapeSubPaths[i].maxX) maxX = _shapeSubPaths[i].maxX;
                if (maxY < _shapeSubPaths[i].maxY) maxY = _shapeSubPaths[i].maxY;
            }

            // Collects the clipped pieces of every stripe or triangle, in the order they are
            // generated.
            List<SubPath> rasterisedSubPaths = new List<SubPath>();

            // slice the subpath boundary with images of the gradient function 
            if (_fillStyleData is LinearGradientFillStyleData)
            {
                LinearGradientFillStyleData lingrad = _fillStyleData as LinearGradientFillStyleData;

                // mySpaceToSVGSpace composes _fillMatrix with the inverse of _gradMatrix and takes
                // shape coordinates into gradient space, where one period of the stops spans one
                // unit of X. SVGSpaceMyToSpace composes _gradMatrix with the inverse of
                // _fillMatrix, which is exactly the inverse of that product, and carries
                // gradient-space points back.
                Matrix4 gradToFillMatrix = Matrix4.Invert(_gradMatrix);
                Matrix4 mySpaceToSVGSpace = Matrix4.Mult(_fillMatrix, gradToFillMatrix);

                Matrix4 fillToGradMatrix = Matrix4.Invert(_fillMatrix);
                Matrix4 SVGSpaceMyToSpace = Matrix4.Mult(_gradMatrix, fillToGradMatrix);

                // All four corners are mapped, not just min and max, because a rotated or skewed
                // gradient transform can make any corner the extreme one in gradient space.
                Vector3[] bbPointsRaw = new Vector3[4];
                bbPointsRaw[0] = new Vector3(minX, minY, 0);
                bbPointsRaw[1] = new Vector3(maxX, minY, 0);
                bbPointsRaw[2] = new Vector3(minX, maxY, 0);
                bbPointsRaw[3] = new Vector3(maxX, maxY, 0);

                Vector3[] bbPoints = new Vector3[4];
                for (int i = 0; i < 4; i++) bbPoints[i] = Vector3.TransformPosition(bbPointsRaw[i], mySpaceToSVGSpace);

                // The axis-aligned box of the mapped corners covers the whole shape in gradient
                // space.
                float tMinX = bbPoints[0].X;
                float tMinY = bbPoints[0].Y;
                float tMaxX = bbPoints[0].X;
                float tMaxY = bbPoints[0].Y;

                for (int i = 1; i < 4; i++)
                {
                    if (tMinX > bbPoints[i].X) tMinX = bbPoints[i].X;
                    if (tMinY > bbPoints[i].Y) tMinY = bbPoints[i].Y;
                    if (tMaxX < bbPoints[i].X) tMaxX = bbPoints[i].X;
                    if (tMaxY < bbPoints[i].Y) tMaxY = bbPoints[i].Y;
                }

                // Every stripe spans this full Y range, so once mapped back it crosses the whole
                // shape at any gradient angle.
                float lineTY = tMinY;
                float lineTMaxY = tMaxY;

                // iterate through the lines in T
                for (int lineX = (int)Math.Floor(tMinX); lineX < (int)Math.Ceiling(tMaxX); lineX++)
                {

                    // Column lineX covers gradient X from lineX to lineX + 1, one repetition of
                    // the stops, and column 0 is the primary one. Columns run from floor(tMinX) to
                    // ceil(tMaxX) - 1. For example, tMinX -0.4 and tMaxX 2.3 give columns -1, 0, 1
                    // and 2.
                    Vector3 upperLeft = new Vector3(lineX, lineTY, 0.0f);
                    Vector3 upperRight = new Vector3(lineX + 1, lineTY, 0.0f);
                    Vector3 lowerLeft = new Vector3(lineX, lineTMaxY, 0.0f);
                    Vector3 lowerRight = new Vector3(lineX + 1, lineTMaxY, 0.0f);

                    // make a quad in myspace
                    Vector3 ul = Vector3.TransformPosition(upperLeft, SVGSpaceMyToSpace);
                    // These are the column corners back in shape coordinates. Edge ul–ll sits at
                    // ratio 0 and edge ur–lr at ratio 1, which the stop interpolation below relies
                    // on.
                    Vector3 ur = Vector3.TransformPosition(upperRight, SVGSpaceMyToSpace);
                    Vector3 ll = Vector3.TransformPosition(lowerLeft, SVGSpaceMyToSpace);
                    Vector3 lr = Vector3.TransformPosition(lowerRight, SVGSpaceMyToSpace);

                    // With Pad, every column except 0 lies outside the stop range and is emitted
                    // as one quad, with no cuts at stop ratios.
                    if (lingrad.GradientSpreadMethod == eGradientSpreadMethod.Pad && lineX != 0)
                    {
                        List<SubPath> clippedSubPath = new List<SubPath>();
                        SubPath stripesec = new SubPath();
                        stripesec.AddPointIfDifferent(new Vector2(ul.X, ul.Y));
                        stripesec.AddPointIfDifferent(new Vector2(ur.X, ur.Y));
                        stripesec.AddPointIfDifferent(new Vector2(lr.X, lr.Y));
                        stripesec.AddPointIfDifferent(new Vector2(ll.X, ll.Y));
                        // winding order doesn't matter

                        stripesec.AddPointIfDifferent(new Vector2(ul.X, ul.Y));
                        stripesec.CalcProperties();
                        clippedSubPath.Add(stripesec);

                        // clip into the original shape path
                        ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                        // Whatever the list holds after ClipSubPaths returns is appended to the
                        // output.
                        for (int i = 0; i < clippedSubPath.Count; i++) rasterisedSubPaths.Add(clippedSubPath[i]);
                    }
                    else
                    {
                        // These hold the previous cut line, top point and bottom point, and start
                        // at the column's left edge, ratio 0.
                        float allTheX1 = ul.X;
                        float allTheY1 = ul.Y;
                        float allTheX2 = ll.X;
                        float allTheY2 = ll.Y;

                        // previousX is the ratio of the last cut. Only a strictly larger ratio
                        // produces a strip, so a stop at 0, a repeated ratio or a ratio that goes
                        // backwards adds nothing.
                        float previousX = 0;
                        List<float> ratios = new List<float>();
                        int stopC = lingrad.GradientStops.Count;

                        // Gathers one cut ratio per stop. The list is used as if ascending: both
                        // the Repeat insertion and the strictly-larger check below depend on that
                        // order.
                        for (int i = 0; i < stopC; i++)
                        {
                            float ratio;
                            // Reflect mirrors every odd column, negative ones included, since
                            // their low bit is also 1. Stops are read back to front and each
                            // becomes 1 - ratio, which keeps the list ascending. For example, 0,
                            // 0.3 and 1 become 0, 0.7 and 1.
                            if (lingrad.GradientSpreadMethod == eGradientSpreadMethod.Reflect && ((lineX & 1) == 1))
                            {
                                GradientStop stop = lingrad.GradientStops[stopC - 1 - i];
                                ratio = 1.0f - stop.ratio;
                            }
                            else
                            {
                                ratio = lingrad.GradientStops[i].ratio;
                            }
                            ratios.Add(ratio);
                        }

                        // Repeat adds an extra cut to every column except 0. The cut sits at
                        // epsilon from the start when lineX > 0, or epsilon from the end when
                        // lineX < 0. It is inserted before the first larger ratio so the list
                        // stays ascending.
                        if ((lingrad.GradientSpreadMethod == eGradientSpreadMethod.Repeat) && (lineX != 0))
                        {
                            float eps = SVG_default_point_to_edge_epsilon;
                            if (lineX < 0) eps = (1.0f) - eps; // closing

                            int c = 0;
                            for (; c < stopC; c++)
                            {
                                if (ratios[c] > eps) break;
                            }
                            ratios.Insert(c, eps);
                            // stopC is kept equal to ratios.Count because the cutting loop below
                            // iterates by stopC.
                            stopC++;
                        }

                        // A final cut at 1 is appended when the last stop ends short of it, so the
                        // stretch up to the right edge is still emitted. For example, ratios 0 and
                        // 0.6 become 0, 0.6 and 1, which gives two strips.
                        if (ratios[ratios.Count - 1] < 1.0f)
                        {
                            ratios.Add(1.0f);
                            stopC++;
                        }

                        for (int i = 0; i < stopC; i++)
                        {
                            float ratio = ratios[i];
                            if (ratio > previousX)
                            {
                                // The cut line at this ratio is interpolated along the top edge
                                // and along the bottom edge. Ratio 0.5 lands halfway from ul to ur
                                // and halfway from ll to lr.
                                float allTheX1b = (ur.X - ul.X) * ratio + ul.X;
                                float allTheY1b = (ur.Y - ul.Y) * ratio + ul.Y;
                                float allTheX2b = (lr.X - ll.X) * ratio + ll.X;
                                float allTheY2b = (lr.Y - ll.Y) * ratio + ll.Y;

                                // make a new subpath from these points!
                                List<SubPath> clippedSubPath = new List<SubPath>();
                                SubPath stripesec = new SubPath();
                                // The strip runs from the previous cut line to this one: top-left,
                                // top-right, bottom-right, bottom-left.
                                stripesec.AddPointIfDifferent(new Vector2(allTheX1, allTheY1));
                                stripesec.AddPointIfDifferent(new Vector2(allTheX1b, allTheY1b));
                                stripesec.AddPointIfDifferent(new Vector2(allTheX2b, allTheY2b));
                                stripesec.AddPointIfDifferent(new Vector2(allTheX2, allTheY2));
                                // winding order doesn't matter

                                stripesec.AddPointIfDifferent(new Vector2(allTheX1, allTheY1));
                                stripesec.CalcProperties();
                                clippedSubPath.Add(stripesec);

                                // clip into the original shape path
                                ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                                // add the new subpaths to the output list
                                for (int c = 0; c < clippedSubPath.Count; c++) rasterisedSubPaths.Add(clippedSubPath[c]);

                                // This cut becomes the left edge of the next strip, so consecutive
                                // strips share edges exactly.
                                allTheX1 = allTheX1b;
                                allTheY1 = allTheY1b;
                                allTheX2 = allTheX2b;
                                allTheY2 = allTheY2b;
                                previousX = ratio;
                            }
                        }
                    }
                }
            }
            else
            {
                // This is the fallback when the fill data is not LinearGradientFillStyleData. The
                // box is split into a 4 by 4 grid and each cell into two triangles, 32 pieces
                // before clipping.
                int xCount = 4;
                int yCount = 4;

                float px = minX;
                float py = minY;

                float w = (maxX - minX) * (1.0f / xCount);
                float h = (maxY - minY) * (1.0f / yCount);

                for (int y = 0; y < yCount; y++)
                {
                    // px returns to the left edge each row, while py advances once per row.
                    px = minX;

                    for (int x = 0; x < xCount; x++)
                    {
                        // make a new subpath from these points!
                        // triangle 1
                        {
                            List<SubPath> clippedSubPath = new List<SubPath>();
                            SubPath stripesec = new SubPath();
                            // The first triangle is top-left, top-right, bottom-left.
                            stripesec.AddPointIfDifferent(new Vector2(px, py));
                            stripesec.AddPointIfDifferent(new Vector2(px + w, py));
                            stripesec.AddPointIfDifferent(new Vector2(px, py + h));
                            // winding order doesn't matter

                            stripesec.AddPointIfDifferent(new Vector2(px, py));
                            stripesec.CalcProperties();
                            clippedSubPath.Add(stripesec);

                            // clip into the original shape path
                            ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                            // add the new subpaths to the output list
                            for (int i = 0; i < clippedSubPath.Count; i++) rasterisedSubPaths.Add(clippedSubPath[i]);
                        }

                        // triangle 2
                        {
                            List<SubPath> clippedSubPath = new List<SubPath>();
                            SubPath stripesec = new SubPath();
                            // The second triangle is top-right, bottom-right, bottom-left, so the
                            // two share the cell's diagonal.
                            stripesec.AddPointIfDifferent(new Vector2(px + w, py));
                            stripesec.AddPointIfDifferent(new Vector2(px + w, py + h));
                            stripesec.AddPointIfDifferent(new Vector2(px, py + h));
                            // winding order doesn't matter

                            stripesec.AddPointIfDifferent(new Vector2(px + w, py));
                            stripesec.CalcProperties();
                            clippedSubPath.Add(stripesec);

                            // clip into the original shape path
                            ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                            // add the new subpaths to the output list
                            for (int i = 0; i < clippedSubPath.Count; i++) rasterisedSubPaths.Add(clippedSubPath[i]);
                        }

                        px += w;
                    }

                    py += h;
                }
            }
            // The list is empty if nothing survives clipping.
            return rasterisedSubPaths;
        }

        /// <summary>
        /// Cuts the shape into pieces bounded by polygonal rings in gradient space. Ring i has
        /// radius i*(r - fr) + fr and centre f - i*(f - c), so ring 0 is the focal circle and ring
        /// 1 the end circle. Extra polygons are placed at stop ratios between consecutive rings,
        /// and generation ends once a ring encloses the whole box. Adjacent rings are joined by
        /// quads, and each quad is clipped against the shape. The list is empty when the focal
        /// circle reaches outside the end circle.
        /// </summary>
        public static List<SubPath> GenerateRadialGradientSubpaths(FillStyleData _fillStyleData, Matrix4 _fillMatrix, Matrix4 _gradMatrix, float _cx, float _cy, float _r, float _fx, float _fy, float _fr, bool _flipped, List<SubPath> _shapeSubPaths, float _precision)
        {
            // Note: The gradMatrix packs the transform from [gradientUnits] and the [gradientTransform] attribute.

            float minX = _shapeSubPaths[0].minX;
            // This is the same union bounding box as in the linear generator, so element 0 must
            // exist.
            float minY = _shapeSubPaths[0].minY;
            float maxX = _shapeSubPaths[0].maxX;
            float maxY = _shapeSubPaths[0].maxY;

            for (int i = 1; i < _shapeSubPaths.Count; i++)
            {
                if (minX > _shapeSubPaths[i].minX) minX = _shapeSubPaths[i].minX;
                if (minY > _shapeSubPaths[i].minY) minY = _shapeSubPaths[i].minY;
                if (maxX < _shapeSubPaths[i].maxX) maxX = _shapeSubPaths[i].maxX;
                if (maxY < _shapeSubPaths[i].maxY) maxY = _shapeSubPaths[i].maxY;
            }

            List<SubPath> rasterisedSubPaths = new List<SubPath>();

            // slice the subpath boundary with images of the gradient function 
            if (_fillStyleData is RadialGradientFillStyleData)
            {
                RadialGradientFillStyleData radgrad = _fillStyleData as RadialGradientFillStyleData;

                // This is the same pair of mutually inverse matrices as in the linear generator.
                Matrix4 gradToFillMatrix = Matrix4.Invert(_gradMatrix);
                Matrix4 mySpaceToSVGSpace = Matrix4.Mult(_fillMatrix, gradToFillMatrix);

                Matrix4 fillToGradMatrix = Matrix4.Invert(_fillMatrix);
                Matrix4 SVGSpaceMyToSpace = Matrix4.Mult(_gradMatrix, fillToGradMatrix);

                Vector3[] bbPointsRaw = new Vector3[4];
                bbPointsRaw[0] = new Vector3(minX, minY, 0);
                bbPointsRaw[1] = new Vector3(maxX, minY, 0);
                bbPointsRaw[2] = new Vector3(minX, maxY, 0);
                bbPointsRaw[3] = new Vector3(maxX, maxY, 0);

                Vector3[] bbPoints = new Vector3[4];
                // bbPoints stay in gradient space, where the closure test below compares them with
                // ring centres.
                for (int i = 0; i < 4; i++) bbPoints[i] = Vector3.TransformPosition(bbPointsRaw[i], mySpaceToSVGSpace);

                float tMinX = bbPoints[0].X;
                float tMinY = bbPoints[0].Y;
                float tMaxX = bbPoints[0].X;
                float tMaxY = bbPoints[0].Y;

                for (int i = 1; i < 4; i++)
                {
                    if (tMinX > bbPoints[i].X) tMinX = bbPoints[i].X;
                    if (tMinY > bbPoints[i].Y) tMinY = bbPoints[i].Y;
                    if (tMaxX < bbPoints[i].X) tMaxX = bbPoints[i].X;
                    if (tMaxY < bbPoints[i].Y) tMaxY = bbPoints[i].Y;
                }

                // gradpixelsmaller is _precision times the scale from CalculatePrecisionScale for
                // the gradient-to-shape matrix. Ring radii in gradient space are compared against
                // it to choose polygon side counts.
                float scale = CalculatePrecisionScale(SVGSpaceMyToSpace);
                float gradpixelsmaller = _precision * scale * 1.0f;

                Vector2 o = new Vector2(_fx - _cx, _fy - _cy);
                float oLen = o.Length;
                // For example, centre (0,0) with r 1 and focus (0.6,0) with fr 0.5 gives 0.6 + 0.5
                // > 1, so nothing is generated.
                bool ringnailedTargetBullseye = false;

                // the focal circle reaches outside the end circle - nothing is generated in that case
                if (oLen + _fr > _r)
                {
                    ringnailedTargetBullseye = true;
                }

                if (!ringnailedTargetBullseye)
                {
                    // focusTC starts at the focal point and is pushed outward when focus and
                    // centre differ: o is divided by 1 - fr/r. For example, c (0,0), f (0.2,0), fr
                    // 0.5 and r 1 give a divisor of 0.5, so focusTC is (0.4,0). With fr 0 it
                    // equals the focus. The r > 0 test avoids a division by zero.
                    float focusTCX = _fx;
                    float focusTCY = _fy;

                    // compute the radial scale factor
                    if ((_cx != _fx) || (_cy != _fy))
                    {
                        if (_r > 0)
                        {
                            float onToEdgeRadStart = 1.0f - (_fr / _r);
                            float onToEdgeRadStartInv = 1.0f / onToEdgeRadStart;

                            focusTCX = _cx + (o.X * onToEdgeRadStartInv);
                            focusTCY = _cy + (o.Y * onToEdgeRadStartInv);
                        }
                    }
                    
                    // loopDistance is how far the radius grows per ring index. loopR2 is scale
                    // divided by it, clamped to 0..1, and sets the Repeat epsilons below. For
                    // example, scale 0.1 with r 1 and fr 0 gives 0.1. If r equals fr, a positive
                    // scale divides to infinity and the clamp makes it 1.
                    float loopDistance = _r - _fr;
                    float loopR2 = (scale) * 1.0f / loopDistance;
                    if (loopR2 < 0) loopR2 = 0;
                    if (loopR2 > 1) loopR2 = 1;


                    List<List<Vector2>> radRules = new List<List<Vector2>>();

                    // assert the centre first
                    List<Vector2> hmm = new List<Vector2>();
                    // Ring entry 0 is a single point, the mapped focusTC, so the first real ring
                    // is later joined to it as a fan.
                    Vector3 hmt = Vector3.TransformPosition(new Vector3(focusTCX, focusTCY, 0.0f), SVGSpaceMyToSpace);
                    hmm.Add(new Vector2(hmt.X, hmt.Y));
                    radRules.Add(hmm);

                    int iReverse = 0;

                    // Repeat and Reflect start at a negative index, so rings inside the focal
                    // circle are covered too. For example, fr 0.5 and r 1 give loopDistance 0.5
                    // and iReverse -1. Pad starts at 0.
                    if (radgrad.GradientSpreadMethod != eGradientSpreadMethod.Pad)
                    {
                        // get the starting ring, far enough back to cover the inside of the focal radius
                        // if ((|k| * i) + fr) < 0, then i < -fr / z
                        iReverse = (int)Math.Ceiling(_fr / loopDistance);
                        iReverse *= -1;
                    }

                    // lastR, lastX and lastY describe the ring that ratios interpolate from. For
                    // the first index, lastR is one loopDistance below the first ring's radius:
                    // -0.5 with the numbers above, or -loopDistance + fr for Pad.
                    float lastR = ((iReverse - 1) * loopDistance) + _fr;
                    float lastX = focusTCX;
                    float lastY = focusTCY;

                    // now that's settled, iterate out FROM THE NEGATIVE
                    int i = iReverse;
                    // The loop runs until a ring closes. lastAngles and lastRadAngle are the side
                    // count and step angle of the latest emitted polygon, and they start as a
                    // triangle.
                    bool hasClosed = false;
                    int lastC = -1; // special case for in case we're both rubbish at drawing centre circle and pad but are smooth as ever at higher precision shapes
                    int lastAngles = 3;
                    float lastRadAngle = (float)((2 * Math.PI) / lastAngles);

                    while (!hasClosed)
                    {
                        // The radius grows linearly with i while the centre moves along -o. At i 0
                        // this gives the focal circle, at i 1 exactly the centre with radius r,
                        // and larger i extrapolates outward.
                        float r = (i * loopDistance) + _fr;
                        float pX = _fx - o.X * i;
                        float pY = _fy - o.Y * i;

                        // A ring without a positive radius emits nothing. Only lastR and i advance
                        // while lastX and lastY keep their values, so the next ring interpolates
                        // its radius from this non-positive one, and any resulting radius at or
                        // below zero is skipped again below.
                        if (r <= 0)
                        {
                            focusTCX = pX;
                            focusTCY = pY;
                            lastR = r;
                            i++;
                            continue;
                        }

                        // half_angle ends up as the squared distance from centre to edge midpoint
                        // of a regular lastAngles-gon of radius r, which is the radius of the
                        // circle that polygon fully contains. For the starting triangle, cos 60°
                        // is 0.5, so the value is (r/2)^2.
                        float half_angle = r * (float)Math.Cos(lastRadAngle * 0.5f);

                        half_angle *= half_angle;

                        // the rings are closed once every corner of the bounding box lies inside the current ring
                        Vector2 farOut;
                        farOut.X = 0;
                        farOut.Y = 0;

                        // The ring closes only if all four mapped box corners lie within that
                        // distance of this ring's centre. A polygon with lastAngles sides at this
                        // ring then covers the whole box, which is why the closing ring reuses
                        // that side count.
                        hasClosed = true;

                        for (int zz = 0; zz < 4; zz++)
                        {
                            farOut.X = bbPoints[zz].X - pX;
                            farOut.Y = bbPoints[zz].Y - pY;

                            if (farOut.LengthSquared > half_angle)
                            {
                                hasClosed = false;
                                break;
                            }
                        }

                        // Ratios place polygons between the previous ring (0) and this ring (1).
                        List<float> ratios = new List<float>();
                        int stopC = 0;

                        // For Pad, ring 0, the focal circle, is emitted alone at ratio 1 with no
                        // stops.
                        if (i == 0 && radgrad.GradientSpreadMethod == eGradientSpreadMethod.Pad)
                        {
                            ratios.Add(1.0f);
                        }
                        else if (i > 1 && radgrad.GradientSpreadMethod == eGradientSpreadMethod.Pad || radgrad.GradientStops.Count == 0) // deal with possible odd invalid cases
                        {
                            // This branch is reached for Pad rings past index 1, or for any spread
                            // with no stops, since && binds before ||. Such rings emit nothing
                            // until the ring closes, then a single polygon at ratio 1, so Pad's
                            // area beyond the end circle becomes one band.
                            if (hasClosed)
                            {
                                lastC = lastAngles;
                                ratios.Add(1.0f);
                            }
                        }
                        else
                        {
                            // Every other case emits a polygon at each stop ratio. For Pad this
                            // happens only at i 1, the band between the focal and end circles.
                            stopC = radgrad.GradientStops.Count;

                            for (int xx = 0; xx < stopC; xx++)
                            {
                                float ratio;
                                // Odd ring indices, including negative ones, read the stops back
                                // to front and mirrored, as in the linear case.
                                if (radgrad.GradientSpreadMethod == eGradientSpreadMethod.Reflect && ((i & 1) == 1))
                                {
                                    GradientStop stop = radgrad.GradientStops[stopC - 1 - xx];
                                    ratio = 1.0f - stop.ratio;
                                }
                                else
                                {
                                    ratio = radgrad.GradientStops[xx].ratio;
                                }
                                ratios.Add(ratio);
                            }

                            // Flipping comes after the Reflect step, so on an odd ring of a
                            // reflected gradient the two mirrorings cancel.
                            if (_flipped)
                            {
                                stopC = ratios.Count;

                                // A flipped gradient reverses the stop order and mirrors each
                                // ratio around 1. Example: [0, 0.3, 1] becomes [0, 0.7, 1].
                                // Swapping pairs from both ends leaves the middle element of an
                                // odd list untouched, so that element is mirrored on its own.
                                for (int xx = 0; xx < stopC / 2; xx++)
                                {
                                    float hold = 1.0f - ratios[xx];
                                    ratios[xx] = 1.0f - ratios[stopC - 1 - xx];
                                    ratios[stopC - 1 - xx] = hold;
                                }
                                if ((stopC & 1) == 1) ratios[stopC / 2] = 1.0f - ratios[stopC / 2];
                            }


                            // Repeat keeps ratios loopR2/2 inside both ends of each interval, with
                            // no start margin on ring 0. For example, with loopR2 0.1 and stops 0
                            // and 1, the end 1 is replaced by 0.95 and then the start 0 is raised
                            // to 0.05, giving 0.05 and 0.95.
                            if (radgrad.GradientSpreadMethod == eGradientSpreadMethod.Repeat)
                            {
                                if (stopC > 0)
                                {
                                    // must have this when going reverse to precisely cover the range inbetween each section
                                    float eps = 1.0f - (loopR2 * 0.5f);

                                    // A last ratio beyond eps is pulled back onto it unless the
                                    // one before already reaches eps; otherwise eps is appended.
                                    // stopC still counts the ratios as they were before this step.
                                    if (ratios[stopC - 1] > eps)
                                    {
                                        if (stopC < 2 || ratios[stopC - 2] < eps) ratios[stopC - 1] = eps;
                                    }
                                    else
                                    {
                                        ratios.Add(eps);
                                    }
                                }

                                if (i != 0)
                                {
                                    // must have this when going forwards to precisely cover the range inbetween each section
                                    float eps = loopR2 * 0.5f;
                                    // A first ratio below eps is raised to it when the next ratio
                                    // lies above; otherwise eps is inserted at the front.
                                    if (ratios[0] < eps)
                                    {
                                        if (stopC < 2 || ratios[1] > eps) ratios[0] = eps;
                                    }
                                    else
                                    {
                                        ratios.Insert(0, eps);
                                    }
                                }
                            }

                            // The closing ring gets a final polygon at ratio 1 when the stops end
                            // short of it. lastC is set before any polygon is emitted, so every
                            // polygon of this ring uses lastAngles sides.
                            if (hasClosed && ratios[ratios.Count - 1] < 1.0f)
                            {
                                lastC = lastAngles;

                                ratios.Add(1.0f);
                            }
                        }

                        int loops = ratios.Count;

                        for (int zz = 0; zz < loops; zz++)
                        {
                            // Each polygon's radius and centre are interpolated between the
                            // previous ring and this one. For example, lastR 0.5, r 1 and ratio
                            // 0.4 give 0.7. A non-positive radius is skipped.
                            float radialR = ((r - lastR) * ratios[zz]) + lastR;
                            if (radialR <= 0) continue;

                            List<Vector2> rad = new List<Vector2>();

                            float myFocusTX = ((pX - lastX) * ratios[zz]) + lastX;
                            float myFocusTY = ((pY - lastY) * ratios[zz]) + lastY;

                            int radAngles = 3;

                            // Once a ring has closed, the side count is frozen at lastAngles.
                            // Before that, polygons start as triangles and gain sides when the
                            // radius exceeds the tolerance.
                            if (lastC >= 0)
                            {
                                radAngles = lastAngles;
                            }
                            else
                            {
                                // must iterate certain multiples
                                if (radialR > gradpixelsmaller)
                                {
                                    // to keep error below max, maintain precision IN SCREEN SPACE across entire curve
                                    float q = gradpixelsmaller / radialR;
                                    // A chord spanning 2*angle lies radialR*(1 - cos angle) inside
                                    // the circle, so acos(1 - q) keeps that gap at
                                    // gradpixelsmaller and pi/angle sides are needed. For example,
                                    // tolerance 1 and radius 50 give q 0.02 and an angle of about
                                    // 0.2003, so 15.7 rounds up to 16. Radius 100 needs 22.2,
                                    // which rounds to 23 and then 32.
                                    float angle = (float)Math.Acos(1 - q);
                                    radAngles = (int)Math.Ceiling((2 * Math.PI) / (angle * 2));
                                    float p2 = (float)Math.Log2(radAngles);
                                    // Rounding up to a power of two makes the side counts of
                                    // neighbouring rings multiples of one another.
                                    radAngles = 1 << (int)Math.Ceiling(p2);
                                }
                            }

                            float radAngle = (float)((2 * Math.PI) / radAngles);

                            // make it
                            Vector3 radP = new Vector3(0, 0, 0);
                            Vector3 radPt = new Vector3(0, 0, 0);
                            // radAngles + 1 points are made. The last, at 2π, repeats the first up
                            // to float rounding and closes the ring. Angle 0 points along +Y from
                            // the centre, since X uses sine and Y cosine.
                            for (int a = 0; a < radAngles + 1; a++)
                            {
                                float thisAngle = (float)(radAngle * a);

                                radP.X = ((float)Math.Sin(thisAngle) * radialR) + myFocusTX;
                                radP.Y = ((float)Math.Cos(thisAngle) * radialR) + myFocusTY;

                                // positions are only useful in the context of the gradient
                                radPt = Vector3.TransformPosition(radP, SVGSpaceMyToSpace);

                                // add the points
                                rad.Add(new Vector2(radPt.X, radPt.Y));
                            }

                            // add them to the list so we can calculate/manipulate their vertex data in one loop
                            radRules.Add(rad);

                            // These values feed the next closure test and, once lastC is set, the
                            // side count of the closing ring.
                            lastAngles = radAngles;
                            lastRadAngle = radAngle;
                        }

                        // The ring at ratio 1 becomes the base for the next index even when none
                        // of its polygons was emitted.
                        lastX = pX;
                        lastY = pY;
                        lastR = r;
                        i++;
                    }

                    // Each ring g is joined to ring g-1: every segment of ring g forms a quad with
                    // the matching stretch of the inner ring. Ring 0 is one point, so every index
                    // maps to 0 and the first ring becomes a fan around the centre.
                    for (int g = 1; g < radRules.Count; g++)
                    {
                        List<Vector2> l = radRules[g];
                        List<Vector2> lp = radRules[g - 1];

                        // precStutters maps an index on ring g to the nearest index on ring g-1 by
                        // their point-count ratio. For example, 17 inner and 33 outer points give
                        // 0.515. Outer points 31 and 32 then both map to inner point 16, so that
                        // piece is a triangle.
                        float precStutters = lp.Count / (float)l.Count;

                        for (int g2 = 1; g2 < l.Count; g2++)
                        {
                            // we always go FORWARDS THROUGH THE ANTS
                            int l1 = g2 - 1;
                            int l2 = g2;

                            int l1p = (int)Math.Round(((g2 - 1) * precStutters));
                            int l2p = (int)Math.Round(g2 * precStutters);

                            // protect from rounding issues
                            if (l1p >= lp.Count) l1p = lp.Count - 1;
                            // Clamping stops rounding from indexing past the inner ring's last
                            // point.
                            if (l2p >= lp.Count) l2p = lp.Count - 1;

                            // make a new subpath from these points!
                            List<SubPath> clippedSubPath = new List<SubPath>();
                            SubPath segment = new SubPath();
                            // The corners go inner start, inner end, outer end, outer start, then
                            // back to inner start. When both inner indices are equal, the piece is
                            // a triangle.
                            segment.AddPointIfDifferent(new Vector2(lp[l1p].X, lp[l1p].Y));
                            segment.AddPointIfDifferent(new Vector2(lp[l2p].X, lp[l2p].Y));
                            segment.AddPointIfDifferent(new Vector2(l[l2].X, l[l2].Y));
                            segment.AddPointIfDifferent(new Vector2(l[l1].X, l[l1].Y));

                            segment.AddPointIfDifferent(new Vector2(lp[l1p].X, lp[l1p].Y));
                            segment.CalcProperties();
                            clippedSubPath.Add(segment);

                            // clip into the original shape path
                            ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                            // add the new subpaths to the output list
                            for (int z = 0; z < clippedSubPath.Count; z++) rasterisedSubPaths.Add(clippedSubPath[z]);
                        }
                    }
                }
            }
            else
            {
                // This is the fallback for fill data that is not RadialGradientFillStyleData: a 64
                // by 64 grid with two triangles per cell, 8192 pieces before clipping.
                int xCount = 64;
                int yCount = 64;

                float px = minX;
                float py = minY;

                float w = (maxX - minX) * (1.0f / xCount);
                float h = (maxY - minY) * (1.0f / yCount);

                for (int y = 0; y < yCount; y++)
                {
                    px = minX;

                    for (int x = 0; x < xCount; x++)
                    {
                        // make a new subpath from these points!
                        // triangle 1
                        {
                            List<SubPath> clippedSubPath = new List<SubPath>();
                            SubPath stripesec = new SubPath();
                            // The triangles are the same as in the linear fallback: top-left,
                            // top-right, bottom-left, then the cell's other half.
                            stripesec.AddPointIfDifferent(new Vector2(px, py));
                            stripesec.AddPointIfDifferent(new Vector2(px + w, py));
                            stripesec.AddPointIfDifferent(new Vector2(px, py + h));

                            // winding order doesn't matter

                            stripesec.AddPointIfDifferent(new Vector2(px, py));
                            stripesec.CalcProperties();
                            clippedSubPath.Add(stripesec);

                            // clip into the original shape path
                            ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                            // add the new subpaths to the output list
                            for (int i = 0; i < clippedSubPath.Count; i++) rasterisedSubPaths.Add(clippedSubPath[i]);
                        }

                        // triangle 2
                        {
                            List<SubPath> clippedSubPath = new List<SubPath>();
                            SubPath stripesec = new SubPath();
                            stripesec.AddPointIfDifferent(new Vector2(px + w, py));
                            stripesec.AddPointIfDifferent(new Vector2(px + w, py + h));
                            stripesec.AddPointIfDifferent(new Vector2(px, py + h));

                            // winding order doesn't matter

                            stripesec.AddPointIfDifferent(new Vector2(px + w, py));
                            stripesec.CalcProperties();
                            clippedSubPath.Add(stripesec);

                            // clip into the original shape path
                            ClipSubPaths(clippedSubPath, _shapeSubPaths, true, minX, minY, maxX, maxY);

                            // add the new subpaths to the output list
                            for (int i = 0; i < clippedSubPath.Count; i++) rasterisedSubPaths.Add(clippedSubPath[i]);
                        }

                        px += w;
                    }

                    py += h;
                }
            }
            return rasterisedSubPaths;
        }

        /// <summary>
        /// Appends one colour per source point to _destColours, in point order, without clearing
        /// the list first. Each point is mapped by _worldToGradMatrix, and only the resulting X
        /// goes to SampleABGR. Points sharing a gradient X therefore get the same colour, and the
        /// mapped Y is ignored.
        /// </summary>
        public static void SampleLinearGradientPoints(List<Point> _srcpoints, List<uint> _destColours, Matrix4 _worldToGradMatrix, GradientFillStyleData _gradientData)
        {
            for (int i = 0; i < _srcpoints.Count; i++)
            {
                Vector3 pp = Vector3.TransformPosition(new Vector3(_srcpoints[i].x, _srcpoints[i].y, 0), _worldToGradMatrix);
                uint inputColour = _gradientData.SampleABGR(pp.X);
                _destColours.Add(inputColour);
            }
        }

        #endregion // shape generation
    }
}
