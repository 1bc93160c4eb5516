/*
 * Cleans up, combines, clips, strokes and transforms the polygon outlines (SubPath lists) built
 * for SVG shapes. ResolveSubPaths and ClipSubPaths scale closed paths onto a shared 20-bit integer
 * grid, run a Clipper2 union or intersection, and scale the result back. They then call
 * HandleHoles, which joins clockwise inner loops into their enclosing outlines with a bridge edge.
 * GenerateLineSubPaths turns a stroke into closed outline rings, TransformSubPaths moves points
 * and bridge endpoints into another space, and ResolveSubPathSelfIntersections splits closed paths
 * at repeated vertices and crossing edges. The operations are static and change the lists and
 * SubPath objects passed in; the instance fields hold the parsed document and its lookup tables,
 * each dictionary with a companion object documented as its mutex.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

using Clipper2Lib;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Resources
{
    /// <summary>
    /// SVGFile class holding the parsed SVG data and providing path operations
    /// (filling, clipping, stroking, hole stitching and transformation of sub paths).
    /// </summary>
    public partial class SVGFile
    {
        #region Constructor and Internals

        public const float SVG_default_curve_tolerance = 0.5f;
        public const float SVG_default_clip_epsilon = 0.0001f;
        public const float SVG_default_fuse_epsilon = 0.01f;
        /// <summary>
        /// Default _threshold for IsSubShapeTooSmall: the shape's area measure must exceed 0.02
        /// times its bounding-box width times height to count as large enough.
        /// </summary>
        public const float SVG_default_area_threshold = 0.02f;
        public const float SVG_default_point_to_edge_epsilon = 0.001f;
        public const int SVG_default_clipper_precision = 5;
        public const int SVG_default_clipper_integer_bits = 20;
        public const int SVG_gradient_max_error = 2;
        public const float SVG_radial_gradient_precision_scale = 1f;

        /// <summary>
        /// The svg root element as parsed from the raw XML file.
        /// </summary>    
        public SVGElement SVGroot;

        /// <summary>
        /// A global dictionary of SVG elements generated at load-time which have ids.
        /// </summary>    
        public Dictionary<string, SVGElement> SVGElementsWithID;


        /// <summary>
        /// Mutex for access to the SVGElementsWithID dictionary.
        /// </summary>        
        public object SVGElementsWithIDMutex;


        /// <summary>
        /// A global dictionary of all unsupported SVG elements & attributes.
        /// This dictionary is filled whenever a new SVG is loaded.
        /// </summary>    
        public Dictionary<SVGElement_unsupported.ElementCategory, Dictionary<string,int>> UnsupportedSVGElements;


        /// <summary>
        /// Mutex for access to the UnsupportedSVGElements dictionary.
        /// </summary>    
        public object UnsupportedSVGElementsMutex;

        public string UnsupportedSVGElementsMessage;
        public string VerboseUnsupportedSVGElementsMessage;

        
        #endregion






        #region Operations        
        
        #region PathOps

        /// <summary>
        /// Handles computing whether subpaths are holes of existing paths - and if so, computes a fuse path with the subpath
        /// in question at the point of the subpath with the highest x value.
        /// 
        /// Performance may be questionable for vectors with large numbers of points, due to each hole being checked against each closed subpath.
        /// </summary>
        public static void HandleHoles(List<SubPath> _subpaths)
        {
            // Closed clockwise subpaths are treated as holes and counter-clockwise ones as
            // outlines; open subpaths keep whatever isHole value they had and are never considered
            // here.
            List<SubPath> potentialHoles = new List<SubPath>();

            for(int i = 0; i < _subpaths.Count; i++)
            {
                SubPath candidate = _subpaths[i];
                if(candidate.closed)
                {
                    if(candidate.clockwise)
                    {
                        candidate.isHole = true;
                        // The hole flag is set on the SubPath itself, and the search for an
                        // enclosing path below relies on it to skip holes.
                        potentialHoles.Add(candidate);
                    }
                    else
                    {
                        candidate.isHole = false;
                    }
                }
            }
            // Holes are taken out of the caller's list here and come back only as vertices spliced
            // into an enclosing outline below, so afterwards the list holds outlines and open
            // paths.
            for(int i = 0; i < potentialHoles.Count; i++)
            {
                _subpaths.Remove(potentialHoles[i]);
            }

            //Compute unique points for sorting by x later.
            List<int> uniquePoints = new List<int>();
            for(int i = 0; i < potentialHoles.Count; i++)
            {
                SubPath hole = potentialHoles[i];
                // Index of the vertex with the largest X; on ties the earliest index is kept
                // because the comparison is strict. This vertex is where the bridge to the outline
                // starts.
                int maxPointIndex = 0;
                for(int j = 1; j < hole.points.Count; j++)
                {
                    if(hole.points[j].X > hole.points[maxPointIndex].X)
                    {
                        maxPointIndex = j;
                    }
                }
                uniquePoints.Add(maxPointIndex);                
            }   

            //Do like a bubble sort.
            bool finished = false;
            // Sorts holes by that vertex's X, largest first, with ties broken by smaller Y first.
            // The rightmost hole is stitched first, and each later hole is tested against the
            // outline already extended by earlier ones.
            while(!finished)
            {
                finished = true;
                for(int i = 0; i < potentialHoles.Count-1; i++)
                {
                    // uniquePoints is swapped in lockstep with potentialHoles, so index i keeps
                    // referring to the same hole.
                    float x1 = potentialHoles[i].points[(int)uniquePoints[i]].X;
                    float x2 = potentialHoles[i+1].points[(int)uniquePoints[i+1]].X;
                    float y1 = potentialHoles[i].points[(int)uniquePoints[i]].Y;
                    float y2 = potentialHoles[i+1].points[(int)uniquePoints[i+1]].Y;
                    if( x1 < x2 || (x1 == x2 && y1 > y2) )
                    {
                        int temp1 = uniquePoints[i];
                        uniquePoints[i] = uniquePoints[i+1];
                        uniquePoints[i+1] = temp1;
                        SubPath temp2 = potentialHoles[i];
                        potentialHoles[i] = potentialHoles[i+1];
                        potentialHoles[i+1] = temp2;
                        finished = false;
                    }
                }
            }

            //Collect the candidate holes that intersect some closed path.
            int candidateHolesCount = potentialHoles.Count;
            for(int i = 0; i < candidateHolesCount; i++)
            {
                SubPath hole = potentialHoles[i];
                int unique = uniquePoints[i];
                Vector2 uniqueVertex = hole.points[unique];

                // Finds the first closed non-hole subpath containing the hole's rightmost vertex,
                // using an even-odd ray cast from that vertex toward +X.
                SubPath closed = null;
                int   closedIndex = -1;
                for(int j = 0; j < _subpaths.Count; j++)
                {
                    SubPath candidateClosed = _subpaths[j];
                    if(candidateClosed.closed && !candidateClosed.isHole)
                    {
                        // Fewer than three points cannot enclose anything, so such paths are
                        // skipped.
                        if(candidateClosed.points.Count >= 3)
                        {
                            bool oddNodes = false;        
                            for(int k = 0; k < candidateClosed.points.Count; k++)
                            {
                                Vector2 prev = candidateClosed.points[k];
                                Vector2 next = candidateClosed.points[(k + 1) % candidateClosed.points.Count];
                                // An edge lying wholly left of the vertex cannot cross a ray going
                                // right.
                                if(prev.X < uniqueVertex.X && next.X < uniqueVertex.X)
                                {
                                    continue;
                                }
                                // Half-open test: an edge counts only when exactly one endpoint is
                                // below the vertex's Y. A ray through a shared endpoint is
                                // therefore counted once, not twice, and horizontal edges never
                                // count.
                                if(     ( prev.Y < uniqueVertex.Y && next.Y >= uniqueVertex.Y)
                                    ||  ( prev.Y >= uniqueVertex.Y && next.Y < uniqueVertex.Y) )
                                {                                        
                                    float t = 0;
                                    if((next.Y - prev.Y) != 0)
                                    {
                                        // t is where along the edge its Y equals the vertex Y.
                                        // Example: prev (4,0), next (4,10), vertex (2,5) gives t =
                                        // 0.5 and a crossing X of 4, which is right of 2, so the
                                        // parity flips.
                                        t = ((float)(uniqueVertex.Y-prev.Y))/((float)(next.Y-prev.Y));
                                        if(t < 0 || t > 1)
                                        {
                                            continue;                                        
                                        }
                                        // A crossing left of the vertex lies behind the ray's
                                        // start and is ignored.
                                        if(((float)(next.X-prev.X))*t + (float)prev.X < uniqueVertex.X)
                                        {
                                            continue;
                                        }
                                    }
                                    oddNodes = !oddNodes;
                                }
                            }
                            // An odd number of crossings means the vertex is inside this outline.
                            if(oddNodes)
                            {
                                closed = candidateClosed;
                                closedIndex = j;
                                break;
                            }
                        }
                    }
                }
                if(closedIndex != -1)
                {
                    // Bridge candidates are outline vertices not left of the hole vertex, ordered
                    // nearest first by squared distance.
                    List<HoleStitchCandidate> candidates = new List<HoleStitchCandidate>();
                    for(int j = 0; j < closed.points.Count; j++)
                    {
                        Vector2 p = closed.points[j];
                        if(p.X < uniqueVertex.X)
                        {
                            continue;
                        }
                        double dx = uniqueVertex.X - p.X;
                        double dy = uniqueVertex.Y - p.Y;
                        double dist = dx * dx + dy * dy;
                        HoleStitchCandidate c = new HoleStitchCandidate();
                        c.sqDist = dist;
                        c.index = j;
                        candidates.Add(c);
                    }
                    candidates.Sort(
                        delegate(HoleStitchCandidate a, HoleStitchCandidate b) 
                        {                                                            
                            if(a.sqDist < b.sqDist)
                            {
                                return -1;
                            }
                            if(a.sqDist > b.sqDist)
                            {
                                return 1;
                            }
                            return 0;
                        } 
                    );

                    int   crossVertIndex = -1;    
                    // Pass 0 walks the candidates nearest first and keeps any whose fanness is at
                    // least the best so far, ending once one reaches fanness 2. Pass 1 runs only
                    // if pass 0 picked nothing, and it accepts candidates no farther than the best
                    // distance seen.
                    for(int j = 0; j < 2; j++)
                    { 
                        double minSqDist = double.MaxValue;
                        int bestFanness = 0;
                        for(int k = 0; k < candidates.Count; k++)
                        {
                            HoleStitchCandidate candidate = candidates[k];
                            int   vertI = candidate.index;
                            Vector2 vert = closed.points[candidate.index]; 
                            if( (j == 0 && bestFanness < 2) ||
                                (j == 1 && candidate.sqDist <= minSqDist) )
                            {                            
                                // Rejects the bridge from the hole vertex to vert if it properly
                                // crosses an outline edge. The edge loop stops one short because a
                                // closed outline repeats its first point at the end, and endpoints
                                // merely touching an edge give a zero product and do not count.
                                bool lineIntersectsOther = false;
                                for(int ii = 0; ii < closed.points.Count-1; ii++)
                                {
                                    Vector2 a = closed.points[ii];
                                    Vector2 b = closed.points[ii+1];
                                    
                                    double d1;
                                    double d2;
                                    double dx; 
                                    double dy;
                                    double dax; 
                                    double day; 
                                    double dbx; 
                                    double dby;

                                    dx = uniqueVertex.X - a.X;
                                    dy = uniqueVertex.Y - a.Y;
                                    dax = b.X-a.X;
                                    day = b.Y-a.Y;
                                    
                                    // d1 and d2 are cross products telling on which side of edge
                                    // a-b the hole vertex and the candidate lie; opposite signs
                                    // mean the bridge straddles the edge's line.
                                    d1 = dx * day - dy * dax;                                    
                                    
                                    dx = vert.X - a.X;
                                    dy = vert.Y - a.Y;

                                    d2 = dx * day - dy * dax;
                                    if(d1 * d2 < 0)
                                    {
                                        dx = a.X - uniqueVertex.X;
                                        dy = a.Y - uniqueVertex.Y;
                                        dax = vert.X - uniqueVertex.X;
                                        day = vert.Y - uniqueVertex.Y;

                                        dbx = b.X - uniqueVertex.X;
                                        dby = b.Y - uniqueVertex.Y;

                                        // Second half of the test: a and b must also lie on
                                        // opposite sides of the bridge line for a real crossing.
                                        d1 = dx * day - dy * dax;
                                        d2 = dbx * day - dby * dax;

                                        if(d1 * d2 < 0)
                                        {
                                            lineIntersectsOther = true;                                        
                                            break;
                                        }
                                    }
                                }
                                if(!lineIntersectsOther)
                                {
                                    // fan1 and fan2 are cross products for the candidate's
                                    // previous and next outline neighbours relative to the hole
                                    // vertex; their signs tell which side of the bridge each
                                    // neighbouring edge lies on. The defaults of 0 and 1 let a
                                    // missing neighbour at either end of the list pass.
                                    double fan1 = 0; 
                                    double fan2 = 0;
                                    double ndot1 = 1;
                                    double ndot2 = 1;

                                    int   fanness;  

                                    if(vertI > 0)
                                    {
                                        // fan1 is the cross product of (neighbour minus hole
                                        // vertex) and (candidate minus hole vertex); ndot1 is the
                                        // dot product of (neighbour minus candidate) with
                                        // (candidate minus hole vertex).
                                        Vector2 next = closed.points[vertI-1];
                                        Vector2 prev = vert;                                    

                                        float cx = (next.X - uniqueVertex.X);
                                        float cy = (next.Y - uniqueVertex.Y);
                                        float bx = (prev.X - uniqueVertex.X);
                                        float by = (prev.Y - uniqueVertex.Y);

                                        fan1 = cx * by - cy * bx;

                                        cx = (next.X - prev.X);
                                        cy = (next.Y - prev.Y);

                                        ndot1 = cx * bx + cy * by;
                                    }
                                    if(vertI < closed.points.Count-1)
                                    {
                                        Vector2 prev = closed.points[vertI+1];
                                        Vector2 next = vert;      

                                        float bx = (prev.X - uniqueVertex.X);
                                        float by = (prev.Y - uniqueVertex.Y);
                                        float cx = (next.X - uniqueVertex.X);
                                        float cy = (next.Y - uniqueVertex.Y);

                                        fan2 = cx * by - cy * bx;

                                        bx = (prev.X - next.X);
                                        by = (prev.Y - next.Y);

                                        ndot2 = cx * bx + cy * by;
                                    }
                                    // A zero fan value means the neighbour is collinear with the
                                    // bridge. A negative ndot then means that neighbour points
                                    // back toward the hole vertex, so the bridge would run along
                                    // an outline edge and the candidate is dropped.
                                    if(fan1 == 0 && ndot1 < 0)
                                    {
                                        continue;
                                    }
                                    if(fan2 == 0 && ndot2 < 0)
                                    {
                                        continue;
                                    }
                                    fanness = 0;
                                    if(fan1 >= 0)
                                    {
                                        fanness++;
                                    }
                                    if(fan2 >= 0)
                                    {
                                        fanness++;
                                    }
                                    // Both neighbours on the negative side rejects the candidate;
                                    // otherwise fanness counts the non-negative sides, and 2 is
                                    // preferred.
                                    if(fan1 < 0 && fan2 < 0)
                                    {
                                        continue;
                                    }
                                    // A candidate never replaces one with higher fanness; with
                                    // equal fanness the later, farther candidate takes its place.
                                    if(fanness < bestFanness)
                                    {
                                        continue;
                                    }

                                    crossVertIndex = vertI;
                                    minSqDist = candidate.sqDist;
                                    bestFanness = fanness;
                                }
                            }
                            else if(bestFanness == 2)
                            {
                                // Once a fanness-2 bridge is held, pass 0 scans no further
                                // candidates.
                                break;
                            }
                        }
                        if(crossVertIndex != -1)
                        {
                            break;
                        }
                    }
                    // Records the bridge endpoints on the outline, outline vertex first and hole
                    // vertex second, so TransformSubPaths can move them along with the points.
                    if(crossVertIndex != -1)
                    {
                        //add the point pair to the enclosing path
                        closed.holepointpairs.Add(new Vector2(closed.points[crossVertIndex].X, closed.points[crossVertIndex].Y));
                        closed.holepointpairs.Add(new Vector2(hole.points[unique].X, hole.points[unique].Y));

                        // Splices the hole in through the bridge: the outline up to the bridge
                        // vertex, the hole from its rightmost vertex round to it again, then the
                        // bridge vertex and the rest of the outline. Example: outline O0..O4 (O4 =
                        // O0), cross 2, hole H0..H3 (H3 = H0), unique 1 gives O0 O1 O2 H1 H2 H3 H1
                        // O2 O3 O4.
                        List<Vector2> newFused = new List<Vector2>();
                        for(int c = 0; c <= crossVertIndex; c++)
                        {
                            newFused.Add(new Vector2(closed.points[c].X, closed.points[c].Y));
                        }
                        for(int c = unique; c < hole.points.Count; c++)
                        {
                            newFused.Add(new Vector2(hole.points[c].X, hole.points[c].Y));
                        }
                        // Starts at 1 because the hole's last point already repeats H0, so H0 is
                        // not added twice.
                        for(int c = 1; c <= unique; c++)
                        {
                            newFused.Add(new Vector2(hole.points[c].X, hole.points[c].Y));
                        }
                        for(int c = crossVertIndex; c < closed.points.Count; c++)
                        {
                            newFused.Add(new Vector2(closed.points[c].X, closed.points[c].Y));
                        }

                        // The outline now carries this hole, so later holes ray-cast and bridge
                        // against the fused shape; CalcProperties is run again because the point
                        // list was replaced.
                        closed.points = newFused;
                        closed.CalcProperties();
                    }
                }
            }
        }

        /// <summary>
        /// Generates a geometry sequence from a subPath representing a line.
        /// </summary>
        public static List<SubPath> GenerateLineSubPaths(List<SubPath> _srcSubPaths, SVGContext _ctx)
        {
            // Returns null, not an empty list, when there is no input or the context has no stroke
            // attribute of the stroke type, so callers must handle both null and an empty result.
            if(_srcSubPaths == null || _srcSubPaths.Count == 0)
            {
                return null;
            }
            if( !(_ctx.attribs.Get("stroke") is SVGAttribute_stroke ))
            {
                return null;
            }            

            // Missing stroke attributes fall back to freshly constructed attribute objects, so
            // their defaults come from those classes' constructors.
            SVGAttribute_stroke_linecap capatt = _ctx.attribs.Get("stroke-linecap") as SVGAttribute_stroke_linecap;
            if( capatt == null )
            {
                capatt = new SVGAttribute_stroke_linecap();
            }

            SVGAttribute_stroke_linejoin joinatt = _ctx.attribs.Get("stroke-linejoin") as SVGAttribute_stroke_linejoin;
            if(joinatt == null)
            {
                joinatt = new SVGAttribute_stroke_linejoin();
            }

            SVGAttribute_stroke_miterlimit miteratt = _ctx.attribs.Get("stroke-miterlimit") as SVGAttribute_stroke_miterlimit;
            if(miteratt == null) 
            {
                miteratt = new SVGAttribute_stroke_miterlimit();
            }

            SVGAttribute_stroke_width widthatt = _ctx.attribs.Get("stroke-width") as SVGAttribute_stroke_width;
            if(widthatt == null)
            {
                widthatt = new SVGAttribute_stroke_width();
            }
            
            eLineCapStyle capStyle;
            switch(capatt.strokeLineCap)
            {
                case SVGAttribute_stroke_linecap.StrokeLineCap.butt: capStyle = eLineCapStyle.Butt; break;
                case SVGAttribute_stroke_linecap.StrokeLineCap.square: capStyle = eLineCapStyle.Square; break;
                case SVGAttribute_stroke_linecap.StrokeLineCap.round: capStyle = eLineCapStyle.Round; break;
                default: capStyle = eLineCapStyle.Butt; break;
            }

            eLineJoinStyle joinStyle;
            switch(joinatt.strokeLineJoin)
            {
                // The arcs and miter-clip SVG joins have no style of their own here and map to
                // Miter, as does any unlisted value; unlisted caps map to Butt.
                case SVGAttribute_stroke_linejoin.StrokeLineJoin.arcs: joinStyle = eLineJoinStyle.Miter; break;
                case SVGAttribute_stroke_linejoin.StrokeLineJoin.bevel: joinStyle = eLineJoinStyle.Bevel; break;
                case SVGAttribute_stroke_linejoin.StrokeLineJoin.miter: joinStyle = eLineJoinStyle.Miter; break;
                case SVGAttribute_stroke_linejoin.StrokeLineJoin.miter_clip: joinStyle = eLineJoinStyle.Miter; break;
                case SVGAttribute_stroke_linejoin.StrokeLineJoin.round: joinStyle = eLineJoinStyle.Round; break;
                default: joinStyle = eLineJoinStyle.Miter; break;
            }
            
            float miterLimit = miteratt.stroke_miterlimit;
            float lineWidth = widthatt.stroke_width.GetAsPixels(0f);
            
            // One outline ring per source subpath that has at least two points and gives enough
            // geometry; closed source paths are passed as loops.
            List<SubPath> lineSubPaths = new List<SubPath>();
            
            
            for(int srcsubpathI = 0; srcsubpathI < _srcSubPaths.Count; srcsubpathI++)
            {
                var points = _srcSubPaths[srcsubpathI].points;            
                bool isLoop = _srcSubPaths[srcsubpathI].closed;

                // A single point cannot form a segment, so it yields no outline.
                if(points.Count < 2)
                {
                    continue;
                }

                List<Vector2> geometry = null;
                // The same cap style is passed for both ends of the line.
                GMShapeAdapter.GenerateLineGeometry(points, isLoop, lineWidth, miterLimit, joinStyle, capStyle, capStyle, out geometry);            
                if(geometry.Count >= 4)
                {
                    SubPath lineSubPath = new SubPath();
                    // An odd vertex count is only logged; the ring is still built from the indices
                    // below.
                    if( (geometry.Count & 0x1) != 0 )
                    {
                        Console.WriteLine("GenerateLineSubPaths() - line geometry has odd number of vertices {0}", geometry.Count);
                    }
                    // Builds one closed ring: odd-index vertices forward, even-index vertices
                    // backward, then geometry[1] again. Example with 6 vertices: 1, 3, 5, 4, 2, 0,
                    // 1.
                    for(int i = 1; i < geometry.Count; i+=2)
                    {
                        lineSubPath.AddPointIfDifferent(geometry[i]);
                    }
                    for(int i = geometry.Count-2; i >= 0; i-=2)
                    {
                        lineSubPath.AddPointIfDifferent(geometry[i]);
                    }
                    lineSubPath.AddPointIfDifferent(geometry[1]);

                    lineSubPath.CalcProperties();
                    
                    lineSubPaths.Add(lineSubPath);
                }
                else
                {
                    // Fewer than four vertices cannot give two pairs, so this source subpath is
                    // skipped with a log line.
                    Console.WriteLine("GenerateLineSubPaths() - line geometry has too few vertices {0}", geometry.Count);
                }
            }                
            return lineSubPaths;
            
        }

        
        /// <summary>
        /// Generates self-upsetting subPaths which closes the path and has the internal regions filled with the shape
        /// </summary>
        public static bool ResolveSubPaths(List<SubPath> _subpaths, bool _isFilled, SVGAttribute_fill_rule.FillRule _fillRule)
        {
            // Empty subpaths are removed in place, and the index steps back so the element moved
            // into slot i is not skipped.
            bool hasValidPaths = false;
            for(int i = 0; i < _subpaths.Count; i++)
            {
                if(_subpaths[i].points.Count > 0)
                {
                    hasValidPaths = true;
                }
                else
                {
                    _subpaths.RemoveAt(i);
                    i--;
                    continue;
                }                
            }
            
            // Returns false when every subpath was empty, leaving the list empty.
            if(!hasValidPaths)
            {
                return false; //We're done here.
            }

            for(int i = 0; i < _subpaths.Count; i++)
            {
                // CalcBounds runs first because the min and max fields are read further down.
                _subpaths[i].CalcBounds();
                Vector2 sp0 = _subpaths[i].points[0];                
                Vector2 spN = _subpaths[i].points[_subpaths[i].points.Count-1];

                // A path whose last point equals its first is closed. An open path is closed by
                // repeating its first point only when it will be filled; otherwise it stays open
                // and bypasses the union.
                if(sp0.X == spN.X && sp0.Y == spN.Y)
                {
                    _subpaths[i].closed = true;
                    _subpaths[i].DetermineWindingOrder();
                }
                else
                {
                    if( _isFilled )
                    {
                        _subpaths[i].AddPointIfDifferent(new Vector2(_subpaths[i].points[0].X, _subpaths[i].points[0].Y)); //unclosed shapes must be closed to be filled.
                        _subpaths[i].closed = true;
                        _subpaths[i].DetermineWindingOrder();
                    }
                    else
                    {
                        _subpaths[i].closed = false;
                    }
                }                            
            }

            //Do general union of all shapes using winding direction
            FillRule fillRule = FillRule.NonZero;
            // Only evenodd selects Clipper's EvenOdd; nonzero, unknown and any other value use
            // NonZero.
            if(_fillRule == SVGAttribute_fill_rule.FillRule.evenodd)
            {
                fillRule = FillRule.EvenOdd;
            }
            else //nonzero is default
            {
                fillRule = FillRule.NonZero;
            }

            // The bounds cover all subpaths, open ones included, so the integer grid below spans
            // everything.
            float minX = _subpaths[0].minX;
            float maxX = _subpaths[0].maxX;
            float minY = _subpaths[0].minY;
            float maxY = _subpaths[0].maxY;            

            for(int i = 1; i < _subpaths.Count; i++)
            {
                minX = (minX > _subpaths[i].minX) ? _subpaths[i].minX : minX;
                maxX = (maxX < _subpaths[i].maxX) ? _subpaths[i].maxX : maxX;
                minY = (minY > _subpaths[i].minY) ? _subpaths[i].minY : minY;
                maxY = (maxY < _subpaths[i].maxY) ? _subpaths[i].maxY : maxY;
            }

            // Maps the bounds onto 0..1048575 (2^20 - 1) on each axis, with a separate scale per
            // axis. Example: minX 50 and maxX 250 give xmul 1048575 / 200 = 5242.875, so x = 150
            // maps to 524287. A zero range uses a multiplier of 1 to avoid dividing by zero.
            long precisionThreshold = ((1L<<20)-1);
            double xrange = ((double)maxX - (double)minX);
            double yrange = ((double)maxY - (double)minY);
            double xmul = (xrange > 0 ? (precisionThreshold / xrange) : 1);
            double ymul = (yrange > 0 ? (precisionThreshold / yrange) : 1);
            
            double xoffset = minX;
            double yoffset = minY;

            Paths64 paths = new Paths64();
      
            for(int i = 0; i < _subpaths.Count; i++)
            {
                if(_subpaths[i].closed)
                {
                    SubPath subpath = _subpaths[i];
                    // Points are flattened to x,y pairs for Clipper.MakePath, and the cast to long
                    // truncates toward zero.
                    long[] subpathLong = new long[subpath.points.Count*2];
                    for(int j = 0; j < subpath.points.Count; j++)
                    {
                        subpathLong[j*2]     = (long)((subpath.points[j].X - xoffset) * xmul);
                        subpathLong[j*2 + 1] = (long)((subpath.points[j].Y - yoffset) * ymul);
                    }                
                    Path64 subpathClipperPath = Clipper.MakePath(subpathLong);                
                    paths.Add(subpathClipperPath);
                }
            }            
            
            // The union merges overlaps under the fill rule. All closed inputs are then dropped
            // and replaced by the union's output, while open paths stay at the front of the list
            // in their original order.
            Paths64 union = Clipper.Union(paths, fillRule);
            for(int i = 0; i < _subpaths.Count; i++)
            {
                if(_subpaths[i].closed)
                {
                    _subpaths.RemoveAt(i);
                    i--;
                }
            }

            
            for(int i = 0; i < union.Count; i++)
            {
                Path64 path = union[i];
                if(path.Count > 0)
                {
                    SubPath newSubPath = new SubPath();
                    for(int j = 0; j < path.Count; j++)
                    {
                        Point64 p = path[j];
                        // Inverse of the scaling above; because of the earlier truncation a point
                        // may move by up to one grid step, 1/xmul in X and 1/ymul in Y.
                        float x = (float)((p.X / xmul) + xoffset);
                        float y = (float)((p.Y / ymul) + yoffset);
                        newSubPath.AddPointIfDifferent(new Vector2(x, y));
                    }
                    // Clipper returns rings without a repeated closing point, so the first point
                    // is appended to restore the closed-path convention used by HandleHoles and
                    // the other methods.
                    newSubPath.AddPointIfDifferent(new Vector2(newSubPath.points[0].X, newSubPath.points[0].Y));
                    newSubPath.CalcProperties();                    
                    _subpaths.Add(newSubPath);
                }
            }
            
            // Hole stitching needs at least an outline and a hole, so a single path skips it.
            if(_subpaths.Count > 1)
            {
                HandleHoles(_subpaths);
            }
            return true;
        }

        /// <summary>
        /// Generates self-upsetting subPaths to match SVG clip-rules. (evenodd, nonzero)
        /// </summary>   
        public static bool ResolveSubPaths(List<SubPath> _subpaths, bool _isFilled, SVGAttribute_clip_rule.ClipRule _clipRule)
        {
            // Maps the clip rule onto the fill rule; any other clip rule stays unknown, which the
            // fill-rule overload treats as nonzero.
            var fr = SVGAttribute_fill_rule.FillRule.unknown;
            switch(_clipRule)
            {
                case SVGAttribute_clip_rule.ClipRule.nonzero: fr = SVGAttribute_fill_rule.FillRule.nonzero; break;
                case SVGAttribute_clip_rule.ClipRule.evenodd: fr = SVGAttribute_fill_rule.FillRule.evenodd; break;
            }
            return ResolveSubPaths(_subpaths, _isFilled, fr);
        }
        
        /// <summary>
        /// Intersects the closed subpaths with the closed clip paths and replaces the closed
        /// subpaths with the result, keeping open subpaths. Returns false without changes when
        /// either list is empty.
        /// </summary>
        public static bool ClipSubPaths(List<SubPath> _subpaths, List<SubPath> _clipPaths, bool _useManualBounds = false, float _minX = 0.0f, float _minY = 0.0f, float _maxX = 0.0f, float _maxY = 0.0f)
        {
            if(_subpaths.Count == 0) 
            {
                return false;
            }
            if(_clipPaths.Count == 0)
            {
                return false;
            }
                
            FillRule fillRule = FillRule.NonZero; //only nonzero logic is supported by GM for clipping paths.
            
            float minX;
            float maxX;
            float minY;
            float maxY;
            // With manual bounds the given box seeds the range, but the loops below can still
            // widen it.
            if(_useManualBounds)
            {
                minX = _minX;
                minY = _minY;
                maxX = _maxX;
                maxY = _maxY;
            }
            else
            {
                minX = _subpaths[0].minX;
                maxX = _subpaths[0].maxX;
                minY = _subpaths[0].minY;
                maxY = _subpaths[0].maxY;
            }
            for(int i = 1; i < _subpaths.Count; i++)
            {
                minX = (minX > _subpaths[i].minX) ? _subpaths[i].minX : minX;
                maxX = (maxX < _subpaths[i].maxX) ? _subpaths[i].maxX : maxX;
                minY = (minY > _subpaths[i].minY) ? _subpaths[i].minY : minY;
                maxY = (maxY < _subpaths[i].maxY) ? _subpaths[i].maxY : maxY;
            }
            // Clip paths are scaled onto the same grid as the subject so both use one transform;
            // their stored min and max values must already be current.
            for(int i = 0; i < _clipPaths.Count; i++)
            {
                minX = (minX > _clipPaths[i].minX) ? _clipPaths[i].minX : minX;
                maxX = (maxX < _clipPaths[i].maxX) ? _clipPaths[i].maxX : maxX;
                minY = (minY > _clipPaths[i].minY) ? _clipPaths[i].minY : minY;
                maxY = (maxY < _clipPaths[i].maxY) ? _clipPaths[i].maxY : maxY;
            }

            long precisionThreshold = ((1L<<20)-1);
            double xrange = ((double)maxX - (double)minX);
            double yrange = ((double)maxY - (double)minY);
            double xmul = (xrange > 0 ? (precisionThreshold / xrange) : 1);
            double ymul = (yrange > 0 ? (precisionThreshold / yrange) : 1);
            
            double xoffset = minX;
            double yoffset = minY;
            
            Paths64 paths = new Paths64();
            Paths64 clip = new Paths64();

            for(int i = 0; i < _subpaths.Count; i++)
            {
                if(_subpaths[i].closed)
                {
                    SubPath subpath = _subpaths[i];
                    long[] subpathLong = new long[subpath.points.Count*2];
                    for(int j = 0; j < subpath.points.Count; j++)
                    {
                        subpathLong[j*2]     = (long)((subpath.points[j].X - xoffset) * xmul);
                        subpathLong[j*2 + 1] = (long)((subpath.points[j].Y - yoffset) * ymul);
                    }                
                    Path64 subpathClipperPath = Clipper.MakePath(subpathLong);                
                    paths.Add(subpathClipperPath);
                }
            }
            for(int i = 0; i < _clipPaths.Count; i++)
            {
                if(_clipPaths[i].closed)
                {
                    SubPath subpath = _clipPaths[i];
                    long[] subpathLong = new long[subpath.points.Count*2];
                    for(int j = 0; j < subpath.points.Count; j++)
                    {
                        subpathLong[j*2]     = (long)((subpath.points[j].X - xoffset) * xmul);
                        subpathLong[j*2 + 1] = (long)((subpath.points[j].Y - yoffset) * ymul);
                    }                
                    Path64 subpathClipperPath = Clipper.MakePath(subpathLong);                
                    clip.Add(subpathClipperPath);
                }
            }               
            
            // If nothing overlaps, the result is empty: all closed subpaths are removed and true
            // is still returned.
            Paths64 result = Clipper.Intersect(paths, clip, fillRule);            
            for(int i = 0; i < _subpaths.Count; i++)
            {
                if(_subpaths[i].closed)
                {
                    _subpaths.RemoveAt(i);
                    i--;
                }
            }
            for(int i = 0; i < result.Count; i++)
            {
                Path64 path = result[i];
                if(path.Count > 0)
                {
                    SubPath newSubPath = new SubPath();
                    for(int j = 0; j < path.Count; j++)
                    {
                        Point64 p = path[j];
                        float x = (float)((p.X / xmul) + xoffset);
                        float y = (float)((p.Y / ymul) + yoffset);
                        newSubPath.AddPointIfDifferent(new Vector2(x, y));
                    }
                    newSubPath.AddPointIfDifferent(new Vector2(newSubPath.points[0].X, newSubPath.points[0].Y));
                    newSubPath.CalcProperties();                    
                    _subpaths.Add(newSubPath);
                }
            }
            
            if(_subpaths.Count > 1)
            {
                HandleHoles(_subpaths);
            }
            
            return true;
        }


        /// <summary>
        /// Transform subpaths so that local-space shapes, can be converted into root space.
        /// </summary>   
        public static void TransformSubPaths(List<SubPath> _subpaths, Matrix4 _mat)
        {
            // A null list is ignored; each SubPath is changed in place and CalcProperties is run
            // again for it.
            if(_subpaths == null)
            {
                return;
            }

            // Each 2D point becomes a 3D position with Z = 0 and is transformed as a position;
            // only the resulting X and Y are kept.
            Vector3 vIn = new Vector3(0,0,0);
            Vector3 vOut = new Vector3();
            for(int i = 0; i < _subpaths.Count; i++)
            {
                SubPath subPath = _subpaths[i];
                int j;
                for(j = 0; j < subPath.points.Count; j++)
                {
                    vIn.X = subPath.points[j].X;
                    vIn.Y = subPath.points[j].Y;
                    Vector3.TransformPosition(ref vIn, ref _mat, out vOut);
                    // Copy, change and write back through a local, as needed when the list holds
                    // value-type vectors whose indexer returns a copy.
                    Vector2 p = subPath.points[j];
                    p.X = vOut.X;
                    p.Y = vOut.Y;
                    subPath.points[j] = p;
                }
                // Bridge endpoints recorded by HandleHoles are moved too, so they stay on the
                // transformed outline.
                for(j = 0; j < subPath.holepointpairs.Count; j++)
                {
                    vIn.X = subPath.holepointpairs[j].X;
                    vIn.Y = subPath.holepointpairs[j].Y;
                    Vector3.TransformPosition(ref vIn, ref _mat, out vOut);
                    Vector2 p = subPath.holepointpairs[j];
                    p.X = vOut.X;                
                    p.Y = vOut.Y;
                    subPath.holepointpairs[j] = p;
                }
                subPath.CalcProperties();
            }                        
        }

        /// <summary>
        /// Collapses duplicate neighbor vertices in subPath
        /// </summary>
        public static void CollapseDegenerateEdges(SubPath _subPath)
        {
            // A null path, a null point list or an empty list is left unchanged.
            if(_subPath == null)
            {
                return;
            }
            if(_subPath.points == null)
            {
                return;
            }
            if(_subPath.points.Count == 0)
            {
                return;
            }
            // Removes each point equal to the point kept before it. The last point is not compared
            // with the first, so a closing repeat survives; example: A A B B A becomes A B A.
            Vector2 previous = _subPath.points[0];
            for(int j = 1; j < _subPath.points.Count; j++)
            {
                if((_subPath.points[j].X == previous.X) && (_subPath.points[j].Y == previous.Y))
                {
                    _subPath.points.RemoveAt(j);
                    j--;
                    continue;
                }
                previous = _subPath.points[j];
            }
        }
        
        /// <summary>
        /// Determine whether a subPath is below the viable size threshold to have non-zero area in hi-res output, and if so, remove it from the set of sub shapes.
        /// </summary>   
        /// <param name="_subPath"> the SubPath to check</param>
        /// <param name="_threshold"> threshold of the area of the sub path bounding box, as a percentage.</param>
        public static bool IsSubShapeTooSmall(SubPath _subPath, float _threshold = SVGFile.SVG_default_area_threshold)
        {
            // Example: a 10 by 10 bounding box with the default threshold 0.02 gives 2, so an area
            // measure of 1.5 or -1.5 counts as too small. The measure is signed, so both winding
            // directions are checked. The subpath's bounds must be current, and nothing is removed
            // here.
            double boundingBoxArea = (_subPath.maxX - _subPath.minX)*(_subPath.maxY - _subPath.minY)*(double)_threshold;            
            double subShapeArea = Sequences.Triangulator.AreaX2_highprecision(_subPath.points);
            if(subShapeArea <= boundingBoxArea && subShapeArea >= -boundingBoxArea)
            {            
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Check subPath for duplicate points. DEBUG.
        /// </summary>   
        public static void CheckForDuplicatePoints(SubPath _subPath)
        {
            if(_subPath == null)
            {
                return;
            }
            if(_subPath.points == null)
            {
                return;
            }
            if(_subPath.points.Count == 0)
            {
                return;
            }
            // For a closed path the last point is left out because it repeats the first. Every
            // pair is compared, which is quadratic in the point count, and each match is only
            // written to the console.
            int vertexCount;
            if(_subPath.closed)
            {
                vertexCount = _subPath.points.Count-1;
            }
            else
            {
                vertexCount = _subPath.points.Count;
            }
            for(int j = 0; j < vertexCount; j++)
            {
                Vector2 p1 = _subPath.points[j];
                for(int k = 0; k < j; k++)
                {
                    Vector2 p2 = _subPath.points[k];
                    if(p1.X == p2.X && p1.Y == p2.Y)
                    {
                        Console.WriteLine("Duplicate point detected");
                    }
                }
            }
        }

        /// <summary>
        /// Resolve self intersections in subPaths by splitting the offending line up into two or more parts.
        /// If any self intersections are found, returns true.
        ///
        /// We have to make sure the intersecting subpaths are resolved to remove ambiguous winding calculations from obfuscating the centerline. 
        /// </summary>
        public static bool ResolveSubPathSelfIntersections(List<SubPath> _subpaths)
        {
            bool resolvedAny = false;

            
            for(int i = 0; i < _subpaths.Count; i++) //_subpaths.Count can change during loop
            {
                SubPath subShape = _subpaths[i];
                // Open subpaths are skipped.
                if(subShape.closed)
                {                    
                    CollapseDegenerateEdges(subShape); //collapses duplicate neighbor vertices in subShape.

                    //Ensure shape has no loops in progress
                    for(int j = 0; j < subShape.points.Count-1; j++)
                    {
                        // Segment j runs from points[j] to points[j+1] and is tested against every
                        // earlier segment k; for a closed path the last segment ends at the
                        // repeated first point.
                        Vector2 sp1 = subShape.points[j];
                        Vector2 sp2 = subShape.points[j+1];

                        //duplicate segments cancel out, skip
                        if(sp1.X == sp2.X && sp1.Y == sp2.Y)
                        {
                            continue;
                        }

                        for(int k = 0; k < j; k++)
                        {
                            Vector2 sp1a = subShape.points[k];
                            Vector2 sp2a = subShape.points[k+1];

                            //shared endpoint - create a new closed shape.
                            if(sp1.X == sp1a.X && sp1.Y == sp1a.Y)
                            {
                                // Segments j and k start at the same vertex, so points k..j form a
                                // loop of their own. Example: A B C B D A with j 3 and k 1 yields
                                // the loop B C B, and the main path becomes A B D A.
                                SubPath newShape = new SubPath();               
                                newShape.closed = true;
                                for(int m = k; m <= j; m++)
                                {
                                    newShape.points.Add(subShape.points[m]);
                                }
                                newShape.CalcProperties();
                                // Inserting at i+1 makes the outer loop visit the new shape next,
                                // so it is split further if needed.
                                _subpaths.Insert(i+1, newShape);
                                
                                List<Vector2> newPoints = new List<Vector2>();
                                for(int m = 0; m <= k; m++)
                                {
                                    newPoints.Add(subShape.points[m]); 
                                }
                                for(int m = j+1; m < subShape.points.Count; m++)
                                {
                                    newPoints.Add(subShape.points[m]); 
                                }
                                subShape.points = newPoints;
                                subShape.CalcProperties();
                                j = 0; //restart subsubshape processing
                                resolvedAny = true; //change happened - need to reevaluate self intersections because j position may be wrong.
                                continue;
                            }
                            
                            //split up undirected loop
                            float p1dx = sp2.X-sp1.X;
                            // Proper-crossing test: the endpoints of k must lie strictly on
                            // opposite sides of segment j, and then j's endpoints strictly on
                            // opposite sides of k. Touching or collinear cases give a zero product
                            // and are not split.
                            float p1dy = sp2.Y-sp1.Y;
                            float p2dx = sp1a.X-sp1.X;
                            float p2dy = sp1a.Y-sp1.Y;
                            float p3dx = sp2a.X-sp1.X;
                            float p3dy = sp2a.Y-sp1.Y;
                            float D1;
                            float D2;

                            D1 = p1dx*p2dy - p1dy*p2dx;
                            D2 = p1dx*p3dy - p1dy*p3dx;

                            if(D1*D2 < 0.0f)
                            {
                                float q1dx = sp2a.X - sp1a.X;
                                float q1dy = sp2a.Y - sp1a.Y;
                                float q2dx = sp1.X - sp1a.X;
                                float q2dy = sp1.Y - sp1a.Y;
                                float q3dx = sp2.X - sp1a.X;
                                float q3dy = sp2.Y - sp1a.Y;

                                D1 = q1dx*q2dy - q1dy*q2dx;
                                D2 = q1dx*q3dy - q1dy*q3dx;

                                if(D1*D2 < 0.0f)
                                {
                                    float qqdx = sp2.X - sp1.X;
                                    float qqdy = sp2.Y - sp1.Y;
                                    float m1dx = -qqdx;

                                    float q1x0 = sp1a.X - sp1.X;
                                    float q1y0 = sp1a.Y - sp1.Y;

                                    float q2x0 = sp2a.X - sp1.X;
                                    float q2y0 = sp2a.Y - sp1.Y;

                                    // m0 and m1 are the signed distances of k's endpoints from j's
                                    // line, scaled by j's length, and the crossing lies m0 / (m0 -
                                    // m1) of the way along k. Example: j from (2,0) to (0,2) and k
                                    // from (0,0) to (2,2) give m0 -4, m1 4, frac1 0.5 and cut
                                    // point (1,1).
                                    float m0 = qqdy*q1x0 + m1dx*q1y0;
                                    float m1 = qqdy*q2x0 + m1dx*q2y0;

                                    float frac1 = -m0 / (m1 - m0);

                                    Vector2 cutPoint = new Vector2((sp2a.X - sp1a.X) * frac1 + sp1a.X, (sp2a.Y - sp1a.Y) * frac1 + sp1a.Y);

                                    // The part between the two visits to the crossing (the cut
                                    // point, points k+1..j, then the cut point again) becomes its
                                    // own closed loop.
                                    SubPath newShape = new SubPath();            
                                    newShape.closed = true;                                    
                                    newShape.AddPointIfDifferent(cutPoint);
                                    for(int m = k+1; m <= j; m++)
                                    {
                                        newShape.AddPointIfDifferent(subShape.points[m]);
                                    }
                                    newShape.AddPointIfDifferent(cutPoint);
                                    newShape.CalcProperties();
                                    _subpaths.Insert(i+1, newShape);


                                    // The main path keeps points 0..k, the cut point and the
                                    // points after j. So (0,0) (2,2) (2,0) (0,2) (0,0) becomes
                                    // (0,0) (1,1) (0,2) (0,0), with the loop (1,1) (2,2) (2,0)
                                    // (1,1) inserted after it.
                                    SubPath newMainShape = new SubPath();
                                    for(int m = 0; m <= k; m++)
                                    {
                                        newMainShape.AddPointIfDifferent(subShape.points[m]); 
                                    }
                                    newMainShape.AddPointIfDifferent(cutPoint);
                                    for(int m = j+1; m < subShape.points.Count; m++)
                                    {
                                        newMainShape.AddPointIfDifferent(subShape.points[m]); 
                                    }

                                    // No continue follows, but with j set to 0 the k loop ends at
                                    // once and the j loop resumes at 1; segment 0 has no earlier
                                    // segment, so nothing is missed.
                                    subShape.points = newMainShape.points;
                                    subShape.CalcProperties();
                                    
                                    j = 0; //restart subsubshape processing    
                                    resolvedAny = true; //change happened - need to reevaluate self intersections because j position may be wrong.
                                }
                            }
                        }
                    }
                }
            }
            
            // True when at least one loop was split off; the new loops are already in _subpaths.
            return resolvedAny;            
        }
        
        #endregion

        #endregion
    }
}
