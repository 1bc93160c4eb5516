/*
 * Splits closed SVG sub paths into convex pieces, snaps nearly coinciding points of closed sub
 * paths onto one shared position, and rebuilds closed sub paths with extra points wherever their
 * edges cross. SplitSubPathIntoConvexShapes walks the vertices of one path and grows a convex fan
 * from a start vertex until it meets a reflex turn, an enclosed vertex or a crossing edge; it then
 * stores that piece and removes the piece's inner vertices from the input path, which it changes
 * in place. SplitSubPathsIntoConvexShapes replaces each path of a list with those pieces.
 * AddPointsAtIntersections first feeds every edge of the chosen closed paths through AddEdge into
 * one shared edge table, which merges shared edges and records crossings on both edges, and only
 * afterwards rebuilds each path's point list from that table. Paths are closed point lists whose
 * last point repeats the first, so vertex indices run modulo the point count minus one.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Newtonsoft.Json.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Sequences;



namespace SolbeTec.Resources
{
    /// <summary>
    /// Class to handle svg files.
    /// Right now we only handle very rudimentary svg files and do not have all features supported. 
    /// </summary>
    public partial class SVGFile
    {
        // ---------------------------------------------------------------------------------------
        /// <summary>
        /// Splits a svg subpath into convex shapes as long as it is closed
        /// As we only really support paths with a single conex shape and have no nest tolerance values we need to take small differences (SVG_default_area_threshold) into account that will allow larger enclosed path to be still "convex".
        /// </summary>
        /// <param name="_subpath"></param>
        /// <returns></returns>
        public static List<SubPath> SplitSubPathIntoConvexShapes(SubPath _subpath)
        {
            List<SubPath> shapes = new List<SubPath>();

            // Open paths cannot enclose an area, so they are returned unchanged as the single
            // result.
            if (!_subpath.closed)
            {
                // what the hell
                shapes.Add(_subpath);
                return shapes;
            }

            // With fewer than five points, e.g. a triangle stored as 0,1,2,0, there are at most
            // three distinct corners, which are always convex, so the path is returned as it is.
            if (_subpath.points.Count < 5) // include closing pont so minimum is still only 4, otherwise polygon looses area
            {
                // move on, just stay convex or not
                shapes.Add(_subpath);
                return shapes;
            }

            SubPath currentPath = new SubPath(_subpath);

            // removed unnecessary links without area
            CollapseDegenerateEdges(_subpath);

            // Collapsing can shrink the path, so the size guard is repeated before the walk
            // indexes vertices 0 to 2.
            if (_subpath.points.Count < 5) // include closing pont so minimum is still only 4, otherwise polygon looses area
            {
                // move on, just stay convex or not
                shapes.Add(_subpath);
                return shapes;
            }

            {
                // Start vertex at the last cut (0 before any cut); if the start later moves on
                // without a cut and comes back to this index, every start has been tried and the
                // walk stops.
                int startIndex = 0;
                int vertexIndex0 = 0; // start of the current convex sub shape
                // vertexIndex1 is the last accepted vertex and vertexIndex2 the candidate of the
                // fan growing from vertexIndex0; all three run modulo points.Count - 1 because the
                // last point repeats the first.
                int vertexIndex1 = 1;
                int vertexIndex2 = 2;
                // edge0 holds the last accepted edge (into vertexIndex1), edge1 the closing edge
                // from the candidate back to the start, and edge2 the edge from vertexIndex1 to
                // the candidate.
                Vector2 edge0 = new Vector2();
                Vector2 edge1 = new Vector2();
                Vector2 edge2 = new Vector2();

                edge0.X = _subpath.points[vertexIndex1].X - _subpath.points[vertexIndex0].X;
                edge0.Y = _subpath.points[vertexIndex1].Y - _subpath.points[vertexIndex0].Y;

                Vector2 checkEdge0;
                checkEdge0 = new Vector2(edge0.X, edge0.Y); // duplicate data so we are able to "fixate" checking around the current start vertexIndex0 (1st edge)

                // Bounding box of the start vertex and its next two vertices; it is only rebuilt
                // when the start moves or after a cut, not as the fan grows, and its area scaled
                // by SVG_default_area_threshold is the limit below which a piece counts as having
                // no area.
                float startX = _subpath.points[vertexIndex0].X;
                float endX = startX;
                float startY = _subpath.points[vertexIndex0].Y;
                float endY = startY;
                startX = _subpath.points[vertexIndex1].X < startX ? _subpath.points[vertexIndex1].X : startX;
                startY = _subpath.points[vertexIndex1].Y < startY ? _subpath.points[vertexIndex1].Y : startY;
                endX = _subpath.points[vertexIndex1].X > endX ? _subpath.points[vertexIndex1].X : endX;
                endY = _subpath.points[vertexIndex1].Y > endY ? _subpath.points[vertexIndex1].Y : endY;
                startX = _subpath.points[vertexIndex2].X < startX ? _subpath.points[vertexIndex2].X : startX;
                startY = _subpath.points[vertexIndex2].Y < startY ? _subpath.points[vertexIndex2].Y : startY;
                endX = _subpath.points[vertexIndex2].X > endX ? _subpath.points[vertexIndex2].X : endX;
                endY = _subpath.points[vertexIndex2].Y > endY ? _subpath.points[vertexIndex2].Y : endY;

                // The loop ends normally when the candidate wraps round to the start, meaning all
                // vertices still in the path form one convex fan; every other exit is a break.
                while (vertexIndex2 != vertexIndex0)
                {
                    edge2.X = _subpath.points[vertexIndex2].X - _subpath.points[vertexIndex1].X;
                    edge2.Y = _subpath.points[vertexIndex2].Y - _subpath.points[vertexIndex1].Y;

                    bool isNonConvex = false;
                    // Despite its name this is the z component of the 2D cross product of edge0
                    // and edge2, whose sign gives the turn at vertexIndex1; e.g. edge0 (1,0) and
                    // edge2 (0,1) give 1. A positive value on a path flagged clockwise, or a
                    // negative one on an anticlockwise path, is a turn against the winding; zero
                    // (collinear) passes.
                    float dot = edge0.X * edge2.Y - edge0.Y * edge2.X;
                    if ((dot > 0 && _subpath.clockwise) || (dot < 0 && !_subpath.clockwise))
                    {
                        // quick check with last added edge
                        isNonConvex = true;
                    }
                    else
                    {
                        // The candidate would close the piece with the edge from vertexIndex2 back
                        // to vertexIndex0; the turn from that closing edge into the first edge at
                        // vertexIndex0 must also follow the winding, which is why checkEdge0 keeps
                        // the first edge while edge0 moves on.
                        edge1.X = _subpath.points[vertexIndex0].X - _subpath.points[vertexIndex2].X;
                        edge1.Y = _subpath.points[vertexIndex0].Y - _subpath.points[vertexIndex2].Y;

                        dot = edge1.X * checkEdge0.Y - edge1.Y * checkEdge0.X; // first edge fixes direction by index 0
                        if ((dot > 0 && _subpath.clockwise) || (dot < 0 && !_subpath.clockwise))
                        {
                            isNonConvex = true;
                        }
                        // check all intermediate edges to the new edge we are going ot add if they cross it (resulting in non - convex shape)
                        else
                        {
                            // Count of vertices from vertexIndex0 to vertexIndex2 inclusive, which
                            // is also the number of edges of the candidate polygon including its
                            // closing edge.
                            int numIntermediateVertices;

                            if (vertexIndex0 > vertexIndex2)
                            {
                                // Wrapped case: with points.Count 8 (7 distinct), vertexIndex0 5
                                // and vertexIndex2 1 the vertices are 5, 6, 0, 1, so 1 + (8 - 1 -
                                // 5) + 1 = 4.
                                numIntermediateVertices = ((vertexIndex2) + (_subpath.points.Count - 1 - vertexIndex0) + (1));
                            }
                            else
                            {
                                numIntermediateVertices = ((vertexIndex2) - vertexIndex0 + (1));
                            }

                            Vector2 i0Edge = new Vector2();
                            Vector2 i2Edge = new Vector2();
                            Vector2 cEdge = new Vector2();

                            // cStartIndex to cEndIndex walks the part of the path outside the
                            // candidate polygon, beginning with the edge that leaves vertexIndex2.
                            int cStartIndex = vertexIndex2;
                            int cEndIndex = (vertexIndex2 + 1) % (_subpath.points.Count - 1);
                            // One comparison per vertex outside the candidate; e.g. 7 distinct
                            // vertices and the candidate 0..3 test the points 4, 5 and 6 and the
                            // edges 3-4, 4-5 and 5-6.
                            int maxComparisons = _subpath.points.Count - 1 - numIntermediateVertices;

                            for (int comparisonIndex = 0; comparisonIndex < maxComparisons; comparisonIndex++)
                            {
                                // Point in polygon test for cEndIndex: the candidate edges are
                                // walked starting with the closing edge from vertexIndex2 to
                                // vertexIndex0, then from vertexIndex0 onwards up to the edge into
                                // vertexIndex2.
                                int i0Index = vertexIndex2;
                                int i2Index = vertexIndex0;
                                int intermediateIndex = 0;

                                for (; intermediateIndex < numIntermediateVertices; intermediateIndex++)
                                {
                                    i0Edge.X = _subpath.points[i2Index].X - _subpath.points[i0Index].X;
                                    i0Edge.Y = _subpath.points[i2Index].Y - _subpath.points[i0Index].Y;

                                    cEdge.X = _subpath.points[cEndIndex].X - _subpath.points[i0Index].X;
                                    cEdge.Y = _subpath.points[cEndIndex].Y - _subpath.points[i0Index].Y;

                                    float dd0 = i0Edge.X * cEdge.Y - i0Edge.Y * cEdge.X;
                                    // A point on or outside any candidate edge, zero included, is
                                    // not strictly inside, so the remaining edges need no test.
                                    if ((dd0 >= 0 && _subpath.clockwise) || (dd0 <= 0 && !_subpath.clockwise))
                                    {
                                        break; // no crossing possible anymore
                                    }

                                    i0Index = i2Index;
                                    i2Index = ((i2Index + 1) % (_subpath.points.Count - 1));
                                }

                                // the point lies on the inner side of all edges of the current shape
                                if (intermediateIndex == numIntermediateVertices)
                                {
                                    // A remaining vertex strictly inside every edge would be
                                    // enclosed by the piece, so the candidate is rejected.
                                    isNonConvex = true;
                                    break; 
                                }

                                // Second test: whether the outside edge from cStartIndex to
                                // cEndIndex properly crosses any edge of the candidate polygon.
                                i0Index = vertexIndex2;
                                i2Index = vertexIndex0;
                                intermediateIndex = 0;

                                for (; intermediateIndex < numIntermediateVertices; intermediateIndex++)
                                {
                                    i0Edge.X = _subpath.points[i2Index].X - _subpath.points[i0Index].X;
                                    i0Edge.Y = _subpath.points[i2Index].Y - _subpath.points[i0Index].Y;

                                    i2Edge.X = _subpath.points[cEndIndex].X - _subpath.points[i0Index].X;
                                    i2Edge.Y = _subpath.points[cEndIndex].Y - _subpath.points[i0Index].Y;

                                    cEdge.X = _subpath.points[cStartIndex].X - _subpath.points[i0Index].X;
                                    cEdge.Y = _subpath.points[cStartIndex].Y - _subpath.points[i0Index].Y;

                                    float dd0 = i0Edge.X * i2Edge.Y - i0Edge.Y * i2Edge.X;
                                    float dd1 = i0Edge.X * cEdge.Y - i0Edge.Y * cEdge.X;

                                    // cEnd and cStart lie strictly on opposite sides of the line
                                    // through the candidate edge; an end point exactly on that
                                    // line gives a product of zero and does not count.
                                    if (dd0 * dd1 < 0)
                                    {
                                        // Mirror test: the candidate edge's end points must also
                                        // lie on opposite sides of the outside edge for the two
                                        // segments to cross.
                                        i2Edge.X = _subpath.points[cEndIndex].X - _subpath.points[cStartIndex].X;
                                        i2Edge.Y = _subpath.points[cEndIndex].Y - _subpath.points[cStartIndex].Y;

                                        i0Edge.X = _subpath.points[i2Index].X - _subpath.points[cStartIndex].X;
                                        i0Edge.Y = _subpath.points[i2Index].Y - _subpath.points[cStartIndex].Y;

                                        cEdge.X = _subpath.points[i0Index].X - _subpath.points[cStartIndex].X;
                                        cEdge.Y = _subpath.points[i0Index].Y - _subpath.points[cStartIndex].Y;

                                        float dd2 = i2Edge.X * i0Edge.Y - i2Edge.Y * i0Edge.X;
                                        dd1 = i2Edge.X * cEdge.Y - i2Edge.Y * cEdge.X;

                                        if (dd2 * dd1 < 0)
                                        {
                                            isNonConvex = true;
                                            break;
                                        }
                                    }

                                    i0Index = i2Index;
                                    i2Index = ((i2Index + 1) % (_subpath.points.Count - 1));
                                }

                                if (isNonConvex)
                                    break;


                                // Move on to the next outside edge; its start is the point just
                                // tested.
                                cStartIndex = cEndIndex;
                                cEndIndex = ((cEndIndex + 1) % (_subpath.points.Count - 1));

                            }
                        }
                    }

                    // we have found non convex shapes
                    if (isNonConvex)
                    {
                        // Steps the candidate back by one, since (v2 + Count - 2) % (Count - 1) is
                        // v2 - 1 modulo the distinct count, so the piece ends at the last vertex
                        // that kept it convex.
                        vertexIndex2 = (vertexIndex2 + ((_subpath.points.Count - 2))) % (_subpath.points.Count - 1);

                        int numShapePoints;

                        // Counted the same way as numIntermediateVertices: vertices from
                        // vertexIndex0 to the stepped back vertexIndex2 inclusive.
                        if (vertexIndex0 > vertexIndex2)
                        {
                            numShapePoints = ((vertexIndex2) + (_subpath.points.Count - 1 - vertexIndex0) + (1));
                        }
                        else
                        {
                            numShapePoints = ((vertexIndex2) - vertexIndex0 + (1));
                        }

                        // if we can not safely split we check if the size is even relevant
                        float minArea = ((endX - startX))
                                        *
                                        ((endY - startY))
                                        * SVG_default_area_threshold;
                        // A piece whose value from Triangulator.AreaX2 lies strictly between
                        // -minArea and minArea is treated as having no area; e.g. a bounding box
                        // of 10 by 4 gives the limit 40 times SVG_default_area_threshold.
                        bool wouldBeZeroArea = false;

                        if (numShapePoints > 2)
                        {
                            // A closed copy of the piece, start point repeated at the end, is
                            // built only to measure its area.
                            List<Vector2> checkpoints = new List<Vector2>();
                            float check;

                            // closed shape
                            for (int i = 0; i < numShapePoints; i++)
                            {
                                int cindex = (vertexIndex0 + i) % (_subpath.points.Count - 1);
                                Vector2 p = new Vector2(
                                                _subpath.points[cindex].X,
                                                _subpath.points[cindex].Y
                                );
                                checkpoints.Add(p);
                            }
                            checkpoints.Add(new Vector2(_subpath.points[vertexIndex0].X, _subpath.points[vertexIndex0].Y));
                            // check area

                            check = Triangulator.AreaX2(checkpoints);

                            if (check < minArea && check > -minArea)
                            {
                                wouldBeZeroArea = true;
                            }
                        }

                        // With three or more vertices the piece is cut out of the path even when
                        // it is too small to keep, so the walk still makes progress.
                        if (numShapePoints > 2)
                        {
                            // SAVE CONVEXified SHAPE
                            // we have a convex shape that is non zero in area, so we can save it
                            if (!wouldBeZeroArea)
                            {
                                // The kept piece copies vertexIndex0 to vertexIndex2 in path order
                                // and is closed by repeating its start point.
                                SubPath shape = new SubPath();
                                shape.closed = true;
                                // closed shape
                                for (int i = 0; i < numShapePoints; i++)
                                {
                                    int cindex = (vertexIndex0 + i) % (_subpath.points.Count - 1);
                                    Vector2 p = new Vector2(
                                                    _subpath.points[cindex].X,
                                                    _subpath.points[cindex].Y
                                    );
                                    shape.AddPointIfDifferent(p);
                                }

                                // close the chain by adding the starting point of the shape points we added
                                shape.AddPointIfDifferent(new Vector2(_subpath.points[vertexIndex0].X, _subpath.points[vertexIndex0].Y));

                                // Properties are computed and duplicates checked before the piece
                                // joins the result.
                                shape.CalcProperties();
                                CheckForDuplicatePoints(shape);

                                shapes.Add(shape);
                            }

                            // STORE AND THEN CUT OUT
                            if (vertexIndex0 < vertexIndex2)
                            {
                                // Removes the vertices strictly between vertexIndex0 and
                                // vertexIndex2, which turns the diagonal between them into an edge
                                // of the remaining path; e.g. v0 0 and v2 3 give numShapePoints 4,
                                // indices 1 and 2 are removed, and the old vertex 3 becomes index
                                // 1.
                                _subpath.points.RemoveRange(vertexIndex0 + 1, numShapePoints - 2);

                                // (v0 + Count - 3) % (Count - 1) is v0 - 2 modulo the new distinct
                                // count, so the next fan starts two vertices before the cut; e.g.
                                // Count 6 after the cut and v0 0 give 3.
                                if (_subpath.points.Count > 3)
                                    vertexIndex0 = ((vertexIndex0) + ((_subpath.points.Count - 3))) % (_subpath.points.Count - 1);
                                else
                                    vertexIndex0 = (vertexIndex0 + 1) % (_subpath.points.Count - 1);

                                vertexIndex1 = ((vertexIndex0 + 1) % (_subpath.points.Count - 1));
                                vertexIndex2 = ((vertexIndex1 + 1) % (_subpath.points.Count - 1));
                            }
                            else
                            {
                                // just cut till end
                                int cutIndex01End = _subpath.points.Count - vertexIndex0 - 1;
                                // Wrapped piece, e.g. Count 8, v0 5, v2 1: first everything after
                                // v0 including the closing duplicate (indices 6 and 7) is removed,
                                // then the indices before v2 (index 0), leaving old vertices 1 to
                                // 5 with old v2 at index 0 and old v0 at the end.
                                if (cutIndex01End > 0)
                                {
                                    _subpath.points.RemoveRange(vertexIndex0 + 1, cutIndex01End);
                                }

                                // just cut from start to end point
                                int cutIndex01Start = vertexIndex2;
                                if (cutIndex01Start > 0)
                                {
                                    _subpath.points.RemoveRange(0, cutIndex01Start);
                                }

                                // add first point now as closing point
                                _subpath.AddPointIfDifferent(new Vector2(_subpath.points[0].X, _subpath.points[0].Y));

                                // The old vertexIndex2 is now index 0, so the next fan starts
                                // there.
                                vertexIndex0 = 0;
                                vertexIndex1 = 1;
                                vertexIndex2 = 2;

                            }

                            // After every cut the shortened path's properties are recomputed, and
                            // edge0 and checkEdge0 restart from the new start vertex.
                            _subpath.CalcProperties();
                            edge0.X = _subpath.points[vertexIndex1].X - _subpath.points[vertexIndex0].X;
                            edge0.Y = _subpath.points[vertexIndex1].Y - _subpath.points[vertexIndex0].Y;

                            checkEdge0.X = edge0.X;
                            checkEdge0.Y = edge0.Y; // duplicate data so we are able to "fixate" checking around the current start vertexIndex0 (1st edge)
                            // Each cut resets the lap marker to the new start vertex.
                            startIndex = vertexIndex0;
                        }
                        else
                        {
                            // PROCEED TO THE NEXT START POINT
                            if (_subpath.points.Count < 5)
                                break;

                            // A candidate stepped back to one or two vertices gives no piece, so
                            // the start moves one vertex on instead; the walk stops here when
                            // fewer than five points remain.
                            vertexIndex0 = (vertexIndex0 + 1) % (_subpath.points.Count - 1);
                            vertexIndex1 = (vertexIndex0 + 1) % (_subpath.points.Count - 1);
                            vertexIndex2 = (vertexIndex1 + 1) % (_subpath.points.Count - 1);

                            edge0.X = _subpath.points[vertexIndex1].X - _subpath.points[vertexIndex0].X;
                            edge0.Y = _subpath.points[vertexIndex1].Y - _subpath.points[vertexIndex0].Y;

                            checkEdge0.X = edge0.X;
                            checkEdge0.Y = edge0.Y; // duplicate data so we are able to "fixate" checking around the current start vertexIndex0 (1st edge)

                            // Coming back to startIndex means every start vertex since the last
                            // cut was tried without finding a piece.
                            if (startIndex == vertexIndex0)
                                break;
                        }

                        // The bounding box for the area limit is rebuilt from the new start vertex
                        // and its next two vertices.
                        startX = _subpath.points[vertexIndex0].X;
                        endX = startX;
                        startY = _subpath.points[vertexIndex0].Y;
                        endY = startY;
                        startX = _subpath.points[vertexIndex1].X < startX ? _subpath.points[vertexIndex1].X : startX;
                        startY = _subpath.points[vertexIndex1].Y < startY ? _subpath.points[vertexIndex1].Y : startY;
                        endX = _subpath.points[vertexIndex1].X > endX ? _subpath.points[vertexIndex1].X : endX;
                        endY = _subpath.points[vertexIndex1].Y > endY ? _subpath.points[vertexIndex1].Y : endY;
                        startX = _subpath.points[vertexIndex2].X < startX ? _subpath.points[vertexIndex2].X : startX;
                        startY = _subpath.points[vertexIndex2].Y < startY ? _subpath.points[vertexIndex2].Y : startY;
                        endX = _subpath.points[vertexIndex2].X > endX ? _subpath.points[vertexIndex2].X : endX;
                        endY = _subpath.points[vertexIndex2].Y > endY ? _subpath.points[vertexIndex2].Y : endY;
                    }
                    else
                    {
                        // PROCEED TO THE NEXT POINT
                        // the shape starting at vertexIndex0 is still convex, extend it by edge2
                        vertexIndex1 = vertexIndex2;
                        // The fan stays convex, so the candidate becomes the last accepted vertex
                        // and the next vertex becomes the candidate; edge0 moves on to the
                        // accepted edge while checkEdge0 stays on the first edge.
                        vertexIndex2 = (vertexIndex2 + 1) % (_subpath.points.Count - 1);

                        edge0.X = edge2.X;
                        edge0.Y = edge2.Y;
                    }

                }
            }

            Triangulator.AreaX2(_subpath.points);
            // The rest of the walk is kept only when IsSubShapeTooSmall does not reject it at
            // SVG_default_area_threshold; otherwise the result holds only the pieces stored during
            // the walk and may be empty.
            if (!IsSubShapeTooSmall(_subpath, SVG_default_area_threshold))
            {
                CheckForDuplicatePoints(_subpath);

                // the remaining shape is convex
                CollapseDegenerateEdges(_subpath);
                CheckForDuplicatePoints(_subpath);

                // The remainder added here is the input object itself, already shortened in place
                // by the cuts.
                shapes.Add(_subpath);
            }
            else
            {
                // skip non filling out shapes
                Console.WriteLine("hello");
            }

            return shapes;
        }


        /// <summary>
        /// Replaces each sub path in the list by its pieces in place, keeping the order of the
        /// list.
        /// </summary>
        public static void SplitSubPathsIntoConvexShapes(List<SVGFile.SubPath> _subpaths) {
            if (_subpaths.Count == 0) {
                return;
            }
            for (int i = 0; i < _subpaths.Count; i++) {
                List<SVGFile.SubPath> splitsubpaths = SVGFile.SplitSubPathIntoConvexShapes(_subpaths[i]);
                _subpaths.RemoveAt(i);
                _subpaths.InsertRange(i, splitsubpaths);
                // Skips the inserted pieces: [A, B] with A split into 3 becomes [a1, a2, a3, B]
                // and i goes from 0 to 2, so the loop's increment lands on B; an empty split adds
                // -1, so the next iteration reads the path that moved into slot i.
                i += splitsubpaths.Count - 1;
            }
        }

        /// <summary>
        /// Inclusive comparison: 1.0 and 1.05 with epsilon 0.1 differ by -0.05 and match, and a
        /// difference of exactly epsilon still matches.
        /// </summary>
        public static bool DoValuesMatch(float _a, float _b, float _epsilon)
        {
            float diff = _a - _b;
            if (diff <= _epsilon && diff >= -_epsilon)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fuses closely located points so that we do not have subshapes with just a point, subshapes that entirely miss exactly ONE point to have no area by themselves and would not even be worthfull as support shapes.
        /// Only closed sub paths are taken into account.
        /// </summary>
        /// <param name="_subpaths"></param>
        public static bool FuseSimilarPoints(List<SubPath> _subpaths)
        {
            // Returns true only when at least one point was moved; null, empty or all-open input
            // returns false without changes.
            if (_subpaths == null) {
                return false;
            }
            if (_subpaths.Count == 0) {
                return false;
            }

            List<SubPath> subpaths_closed = new List<SubPath>();
            for (int i=0; i<_subpaths.Count; i++) {
                if (_subpaths[i].closed) {
                    subpaths_closed.Add(_subpaths[i]);
                }
            }

            if (subpaths_closed.Count == 0)
                return false;

            // find values to check epsilon against
            bool fixedvalues = false;
            // Bounding box of all closed paths from their stored min and max values, so those need
            // to be current before the call; its center decides which of several close points
            // survives.
            float mnX = subpaths_closed[0].minX;
            float mnY = subpaths_closed[0].minY;
            float mxX = subpaths_closed[0].maxX;
            float mxY = subpaths_closed[0].maxY;
            for (int i = 1; i < subpaths_closed.Count; i++) {
                mnX = subpaths_closed[i].minX < mnX ? subpaths_closed[i].minX : mnX;
                mnY = subpaths_closed[i].minY < mnY ? subpaths_closed[i].minY : mnY;
                mxX = subpaths_closed[i].maxX > mxX ? subpaths_closed[i].maxX : mxX;
                mxY = subpaths_closed[i].maxY > mxY ? subpaths_closed[i].maxY : mxY;
            }
            float centerOfBxX = (mnX + mxX) / 2f;
            float centerOfBxY = (mnY + mxY) / 2f;

            for (int j = 0; j < subpaths_closed.Count; j++)
            {
                SubPath path = subpaths_closed[j];

                // The last point is skipped because it repeats the first; when index 0 moves, its
                // closing copy is moved with it.
                for (int i = 0; i < path.points.Count - 1; i++)
                {
                    List<int> foundidx = null;              // subpath index of each matching point
                    List<int> foundjidx = null;             // point index of each matching point

                    // border point to to match against other points
                    float xx = path.points[i].X;
                    float yy = path.points[i].Y;

                    // The search starts at the current path itself, so points of the same path are
                    // matched too, and every point index of each searched path is tested,
                    // including ones before i.
                    for (int j2 = j; j2 < subpaths_closed.Count; j2++)
                    {
                        SubPath path2 = subpaths_closed[j2];
                        for (int i2 = 0; i2 < path2.points.Count - 1; i2++)
                        {
                            // Exact copies are skipped, which also keeps the point from matching
                            // itself.
                            if ((path2.points[i2].X == xx) && (path2.points[i2].Y == yy))
                                continue;

                            float distX = path2.points[i2].X - xx;
                            float distY = path2.points[i2].Y - yy;
                            // The window is one-sided: the other point may be at most 0.01 below
                            // and at most SVG_default_fuse_epsilon above in each axis, so a pair
                            // can match when seen from one point and not from the other.
                            if (
                                (!(distX < -0.01f) && !(distX > SVG_default_fuse_epsilon))
                                &&
                                    (!(distY < -0.01f) && !(distY > SVG_default_fuse_epsilon))
                               )
                            {
                                if (foundidx == null)
                                {
                                    foundidx = new List<int>();
                                    foundjidx = new List<int>();
                                }

                                foundidx.Add(j2);
                                foundjidx.Add(i2);

                            }

                        }
                    }

                    if (foundidx != null)
                    {
                        // use the matching point farthest away from the center of all shapes
                        float bestX = xx;
                        float bestY = yy;

                        // Among the point and its matches the one with the greatest squared
                        // distance from the bounding box center wins, and ties keep the earlier
                        // one; e.g. with center (0,0), point (1,1) at 2 and a match (1.01,1) at
                        // 2.0201, both become (1.01,1) if SVG_default_fuse_epsilon is at least
                        // 0.01.
                        float distRX = xx - centerOfBxX;
                        float distRY = yy - centerOfBxY;

                        float distR2 = distRX * distRX + distRY * distRY;

                        for (int k = 0; k < foundidx.Count; k++)
                        {
                            Vector2 cpVec = subpaths_closed[foundidx[k]].points[foundjidx[k]];
                            distRX = cpVec.X - centerOfBxX;
                            distRY = cpVec.Y - centerOfBxY;

                            float cdistR2 = distRX * distRX + distRY * distRY;

                            if (cdistR2 > distR2)
                            {
                                bestX = cpVec.X;
                                bestY = cpVec.Y;
                                distR2 = cdistR2;
                            }
                        }

                        // The point takes the chosen position, and so does its closing copy when
                        // it is index 0.
                        Vector2 tVec = path.points[i];
                        tVec.X = bestX;
                        tVec.Y = bestY;
                        path.points[i] = tVec;
                        if (i == 0)
                            path.points[path.points.Count - 1] = tVec;

                        // Every match is moved to the same position, keeping the closing copy in
                        // step when the match is its path's first point.
                        for (int w = 0; w < foundidx.Count; w++)
                        {
                            Vector2 point = subpaths_closed[foundidx[w]].points[foundjidx[w]];
                            point.X = bestX;
                            point.Y = bestY;
                            subpaths_closed[foundidx[w]].points[foundjidx[w]] = point;
                            if (foundjidx[w] == 0)
                                subpaths_closed[foundidx[w]].points[subpaths_closed[foundidx[w]].points.Count - 1] = point;
                        }

                        fixedvalues = true;

                    }
                }
            }

            // Properties of every closed path are recomputed only once, after all moves, and only
            // if something moved.
            if (fixedvalues)
            {
                for (int j = 0; j < subpaths_closed.Count; j++)
                {
                    subpaths_closed[j].CalcProperties();
                }
            }

            return fixedvalues;
        }

        /// <summary>
        /// Adds an edge to the edge table. If the edge is already known the stored edge is returned (flipped if it runs the other way).
        /// Otherwise crossings with the stored edges are recorded on both edges before the new edge is added.
        /// </summary>
        public static EdgeRef AddEdge(
            Dictionary<EdgeEntry, EdgeEntry> _edges
         , float _startPosX
         , float _startPosY
         , float _endPosX
         , float _endPosY
        )
        {
            if (_edges == null)
                return null;

            // The entry serves as both key and value; the comparer of the table decides which
            // edges count as the same.
            EdgeEntry edgeEntry = new EdgeEntry(_startPosX, _startPosY, _endPosX, _endPosY);

            // we already know such edges, return it
            if (_edges.ContainsKey(edgeEntry))
            {
                EdgeEntry storedEdgeEntry = _edges[edgeEntry]; 
                // A known edge stored with the same start is returned unflipped; otherwise it is
                // marked flipped, meaning the caller walks it from its end to its start.
                bool edgeFlipRequred = true; // usually edge will be flipped
                if (
                        (storedEdgeEntry.startPosX == _startPosX)
                        &&
                        (storedEdgeEntry.startPosY == _startPosY)
                )
                {
                    edgeFlipRequred = false;
                }
                return new EdgeRef(storedEdgeEntry, edgeFlipRequred); 
            }

            // Only edges not yet in the table are tested against the stored edges, so each
            // crossing pair is recorded once, when the later of the two edges is added.
            foreach (EdgeEntry checkEdgeEntry in _edges.Values)
            {
                // No overlap of the bounding boxes possible
                if (
                        (checkEdgeEntry.minX > edgeEntry.maxX)
                          ||
                          (checkEdgeEntry.minY > edgeEntry.maxY)
                          ||
                          (checkEdgeEntry.maxX < edgeEntry.minX)
                          ||
                          (checkEdgeEntry.maxY < edgeEntry.minY)
                   )
                    continue;

                // edges sharing an end point do not cross
                if (
                        (checkEdgeEntry.startPosX != _startPosX)
                        ||
                        (checkEdgeEntry.startPosY != _startPosY)
                )
                {
                    if (
                            (checkEdgeEntry.startPosX != _endPosX)
                            ||
                            (checkEdgeEntry.startPosY != _endPosY)
                    ) {
                        if (
                                (checkEdgeEntry.endPosX != _startPosX)
                                ||
                                (checkEdgeEntry.endPosY != _startPosY)
                        ) {
                            if (
                                    (checkEdgeEntry.endPosX != _endPosX)
                                    ||
                                    (checkEdgeEntry.endPosY != _endPosY)
                            ) {

                                float X1 = _startPosX; // edgeEntry.startPosX
                                float Y1 = _startPosY; // edgeEntry.startPosY
                                float X2 = _endPosX; // edgeEntry.endPosX
                                float Y2 = _endPosY; // edgeEntry.endPosY
                                float X3 = checkEdgeEntry.startPosX;
                                float Y3 = checkEdgeEntry.startPosY;
                                float X4 = checkEdgeEntry.endPosX;
                                float Y4 = checkEdgeEntry.endPosY;

                                // are the end points of the stored edge on different sides of the new edge?
                                float vecX = X2 - X1;
                                float vecY = Y2 - Y1;

                                float dirX = X3 - X1;
                                float dirY = Y3 - Y1;
                                // crossZ0 and crossZ1 are cross products of the new edge with the
                                // vectors to the stored edge's end points; each is a signed
                                // perpendicular distance times the new edge's length.
                                float crossZ0 = vecX * dirY - vecY * dirX;

                                dirX = X4 - X1;
                                dirY = Y4 - Y1;
                                float crossZ1 = vecX * dirY - vecY * dirX;

                                // !(a * b >= 0) holds only for strictly opposite signs, so a
                                // stored end point exactly on the new edge's line does not count
                                // as a crossing.
                                if (!(crossZ0 * crossZ1 >= 0f))
                                {
                                    // keep end area safety margin
                                    float lengthSq = vecX * vecX + vecY * vecY;
                                    float epsBox = 0f;
                                    if (lengthSq > 0f)
                                    {
                                        // epsBox puts SVG_default_point_to_edge_epsilon into the
                                        // units of the cross products: |cross| < epsBox means an
                                        // end point lies closer than that epsilon to the line; for
                                        // a zero length edge epsBox stays 0.
                                        epsBox = (float)Math.Sqrt(lengthSq) * SVG_default_point_to_edge_epsilon;
                                    }

                                    if (
                                            !(Math.Abs(crossZ0) < epsBox)
                                            &&
                                            !(Math.Abs(crossZ1) < epsBox)
                                    ) {
                                        // are the end points of the new edge on different sides of the stored edge?
                                        vecX = X4 - X3;
                                        vecY = Y4 - Y3;

                                        dirX = X1 - X3;
                                        dirY = Y1 - Y3;
                                        crossZ0 = vecX * dirY - vecY * dirX;

                                        dirX = X2 - X3;
                                        dirY = Y2 - Y3;
                                        crossZ1 = vecX * dirY - vecY * dirX;

                                        // The mirror test reuses epsBox, which is scaled by the
                                        // new edge's length, not by the stored one's.
                                        if (
                                                !(crossZ0 * crossZ1 >= 0f)
                                                &&
                                                !(Math.Abs(crossZ0) < epsBox)
                                                &&
                                                !(Math.Abs(crossZ1) < epsBox)
                                        ) {
                                            float edgeX = X2 - X1;
                                            float edgeY = Y2 - Y1;
                                            // Normal of the new edge; d0 and d1 are the stored end
                                            // points' distances along it, scaled by the new edge's
                                            // length.
                                            float nrmX = edgeY;
                                            float nrmY = -edgeX;

                                            float d0 = nrmX * (X3 - X1) + nrmY * (Y3 - Y1);
                                            float d1 = nrmX * (X4 - X1) + nrmY * (Y4 - Y1);

                                            // ratio of the intersection on the stored edge
                                            float ratioCheck = -d0 / (d1 - d0);

                                            // ratioCheck = -d0 / (d1 - d0) is where the stored
                                            // edge meets the new edge's line; e.g. new edge
                                            // (0,0)-(10,0) and stored edge (5,-2)-(5,2) give
                                            // normal (0,-10), d0 20, d1 -20, ratio 0.5 and the
                                            // point (5,0).
                                            float crossX = (X4 - X3) * ratioCheck + X3;
                                            float crossY = (Y4 - Y3) * ratioCheck + Y3;

                                            // ratio of the intersection on the new edge
                                            float ratioEdge = 0f;
                                            // The ratio on the new edge is taken from X unless the
                                            // edge is vertical; in the example above it is (5 - 0)
                                            // / 10 = 0.5.
                                            if (edgeX != 0f)
                                            {
                                                ratioEdge = (crossX - X1) / edgeX;
                                            }
                                            else if (edgeY != 0f)
                                            {
                                                ratioEdge = (crossY - Y1) / edgeY;
                                            }

                                            // A crossing is recorded only when both ratios are
                                            // exactly 0 or lie between SVG_default_clip_epsilon
                                            // and 0.9999, so points very near an edge's ends are
                                            // left out.
                                            if (ratioCheck == 0f || (!(ratioCheck < SVG_default_clip_epsilon) && !(ratioCheck > 0.9999f)))
                                            {
                                                if (ratioEdge == 0f || (!(ratioEdge < SVG_default_clip_epsilon) && !(ratioEdge > 0.9999f)))
                                                {
                                                    // The new edge's crossing is linked to the stored
                                                    // edge's crossing, so AddPointsAtIntersections
                                                    // computes both from the stored edge and both paths
                                                    // receive identical coordinates.
                                                    CrossingEntry crossingEntry = checkEdgeEntry.AddCrossing(ratioCheck);
                                                    edgeEntry.AddCrossing(ratioEdge).AddCrossingEdgeEntry(crossingEntry);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // add edge
            _edges.Add(edgeEntry, edgeEntry);

            // A newly added edge is returned unflipped, in the direction the caller gave.
            return new EdgeRef(edgeEntry, false);
        }

        /// <summary>
        /// Rebuilds the closed sub paths from their edges, inserting a point wherever an edge is crossed by another edge.
        /// </summary>
        public static void AddPointsAtIntersections(
                List<SVGFile.SubPath> _subpaths
               , int _start = 0
               , int _num = -1
         )
        {
            // A negative count means every sub path from _start to the end of the list.
            if (_num < 0)
                _num = (_subpaths.Count - _start);

            // One table for all chosen paths, so an edge shared by two paths is stored once and
            // crossings are found between different paths as well as within one path.
            Dictionary<SVGFile.EdgeEntry, SVGFile.EdgeEntry> edges = new Dictionary<EdgeEntry, EdgeEntry>(new EdgeEntryComparer());
            // Slot i - _start holds the edge references of path i in path order, or null for an
            // open path.
            List<List<EdgeRef>> existingEdgesPool = new List<List<EdgeRef>>(_num);

            // All edges are entered before any path is rebuilt, because adding a later edge
            // records crossings on edges stored earlier.
            for (int i = _start, end = (_start + _num); i < end; i++)
            {
                existingEdgesPool.Add(null);
                if (_subpaths[i].closed == false)
                    continue;

                existingEdgesPool[i - _start] = new List<EdgeRef>();

                List<EdgeRef> existingEdges = existingEdgesPool[i - _start];
                SubPath path = _subpaths[i];

                // Edge j runs from point j to point j + 1, so the closing point yields the last
                // edge and no extra closing edge is made.
                for (int j = 0; j < path.points.Count - 1; j++)
                {
                    float sx = path.points[j + 0].X;
                    float sy = path.points[j + 0].Y;
                    float ex = path.points[j + 1].X;
                    float ey = path.points[j + 1].Y;
                    // shared edges are returned as the stored edge, crossings are recorded on the edges
                    EdgeRef edge = AddEdge(edges, sx, sy, ex, ey);
                    existingEdges.Add(edge);
                }
            }

            for (int i = _start, end = (_start + _num); i < end; i++)
            {
                if (_subpaths[i].closed == false)
                    continue;

                List<EdgeRef> existingEdges = existingEdgesPool[i - _start];
                // A closed path with fewer than two points has no edges and keeps its points.
                if (existingEdges.Count == 0)
                    continue;

                SubPath path = _subpaths[i];
                CheckForDuplicatePoints(path);
                // The point list is replaced by a new one built from the edges.
                path.points = new List<Vector2>() { };

                // we now insert the points in into original ordering (false [start>>end] or true [end>>start])
                for (int j = 0; j < existingEdges.Count; j++)
                {
                    EdgeRef edgeRef = existingEdges[j];
                    EdgeEntry edgeEntry = edgeRef.edge;

                    float x;
                    float y;

                    // Each edge adds its start point in this path's direction, which is the stored
                    // end when the stored edge runs the other way.
                    if (edgeRef.flipped)
                    {
                        x = edgeEntry.endPosX;
                        y = edgeEntry.endPosY;
                    }
                    else
                    {
                        x = edgeEntry.startPosX;
                        y = edgeEntry.startPosY;
                    }

                    path.AddPointIfDifferent(new Vector2(x, y));
                    if (edgeEntry.crossings != null)
                    {
                        for (int k = 0; k < edgeEntry.crossings.Count; k++)
                        {
                            // Crossings are read backwards on a flipped edge so they are visited
                            // in this path's direction.
                            int crossingIndex = (edgeRef.flipped) ? edgeEntry.crossings.Count - 1 - k : k;
                            CrossingEntry crossingEntry = edgeEntry.crossings[crossingIndex];

                            // we can have more crossings, trace and find the output crossing
                            while (crossingEntry.crossingEdgeEntries.Count > 0)
                                crossingEntry = crossingEntry.crossingEdgeEntries[0];
                            // Following the first link of each crossing ends at an entry with no
                            // links, whose edge and ratio give the point, so every path reaching
                            // that crossing gets the same coordinates.
                            EdgeEntry crossingEdge = crossingEntry.edge;
                            x = (crossingEdge.endPosX - crossingEdge.startPosX) * crossingEntry.ratio + crossingEdge.startPosX;
                            y = (crossingEdge.endPosY - crossingEdge.startPosY) * crossingEntry.ratio + crossingEdge.startPosY;

                            path.AddPointIfDifferent(new Vector2(x, y));
                        }
                    }
                }

                // close the path
                if (existingEdges[0].flipped == true)
                {
                    // The path is closed again with the start point of its first edge in path
                    // direction.
                    path.AddPointIfDifferent(new Vector2(existingEdges[0].edge.endPosX, existingEdges[0].edge.endPosY));
                }
                else
                {
                    path.AddPointIfDifferent(new Vector2(existingEdges[0].edge.startPosX, existingEdges[0].edge.startPosY));
                }
            }
        }

    }
}
