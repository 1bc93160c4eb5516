/*
 * Splits overlapping closed subpaths of an SVG shape into non-overlapping pieces, and turns SVG
 * attribute text into number strings, floats and packed colours. ResolveSubPathOverlaps compares
 * each closed subpath with every earlier one. It matches exactly shared vertices through PointRef
 * dictionaries, sorts the remaining vertices with the even-odd test in IsPointInSubPath, and
 * splices the replacement pieces into the caller's list in place. The parsing helpers do not
 * depend on that geometry. ParseColour trims its input and picks a parser from the prefix, and the
 * colour parsers pack results as RRGGBBAA, returning 0xffffffff for null input and for most
 * malformed text. ParseColourKeyword builds the shared static colour table on first use through
 * SetupSVGColourTable, which guards construction with a lock.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using static SolbeTec.Resources.SVGFile;

namespace SolbeTec.Resources
{
    public partial class SVGFile
    {
        /// <summary>
        /// Works in place on the caller's list: it removes, replaces and inserts subpaths, and it
        /// moves the loop indices i and j to match. Every path returns false, so callers see the
        /// result only through the changed list. A list with one entry is left untouched. An empty
        /// list reaches the loop, which does nothing.
        /// </summary>
        public static bool ResolveSubPathOverlaps(List<SubPath> _subpaths)
        {
            // if we only have one subpath, we're done
            if (_subpaths.Count == 1)
            {
                return false;
            }

            // Runs over the whole list before any pairwise comparison. The overlap logic below
            // recognises contact between two subpaths only at vertices both of them contain
            // exactly, looked up through PointRef keys.
            AddPointsAtIntersections(_subpaths, 0, -1);

            // Each unordered pair of closed subpaths is visited once. Index i selects the later
            // subpath, used as the outer one, and j walks the earlier ones as the inner one. Open
            // subpaths on either side are skipped.
            for (int i = 1; i < _subpaths.Count; i++)
            {
                if (_subpaths[i].closed == false)
                {
                    continue;
                }

                SubPath outerSubPath = _subpaths[i];

                if (IsSubShapeTooSmall(outerSubPath, SVG_default_area_threshold))
                {
                    System.Console.WriteLine("hello");
                }

                CheckForDuplicatePoints(outerSubPath);

                // Maps each vertex of the outer subpath to its index, for indices 0 to Count-2.
                // The final entry is left out because the modulo Count-1 indexing used throughout
                // this method treats it as a repeat of the first. If a vertex repeats, the message
                // is printed but Add still runs, and Dictionary.Add throws on a key the same
                // comparer already holds.
                Dictionary<PointRef, int> outerPointToIndexDict = new Dictionary<PointRef, int>(new PointRefComparer());
                for (int p = 0; p < outerSubPath.points.Count - 1; p++)
                {
                    PointRef pRef = new PointRef(outerSubPath.points[p]);
                    if (outerPointToIndexDict.ContainsKey(pRef))
                    {
                        System.Console.Write("Error in SVGFile.ResolveSubPathOverlaps: duplicate point ref added");
                    }
                    outerPointToIndexDict.Add(pRef, p);
                }

                // Compares the outer subpath against every earlier closed subpath. The body can
                // shrink or grow _subpaths, so j and i are adjusted wherever that happens.
                for (int j = 0; j < i; j++)
                {
                    if (_subpaths[j].closed == false)
                    {
                        continue;
                    }

                    SubPath innerSubPath = _subpaths[j];

                    if (IsSubShapeTooSmall(innerSubPath, SVG_default_area_threshold))
                    {
                        System.Console.WriteLine("hello");
                    }

                    CheckForDuplicatePoints(innerSubPath);

                    // Rejects the pair when the bounding boxes are disjoint. The comparisons are
                    // strict, so boxes that only touch, such as one with maxX 10 and another with
                    // minX 10, are still compared, since they may share an edge vertex.
                    if (innerSubPath.minX > outerSubPath.maxX) continue;
                    if (innerSubPath.minY > outerSubPath.maxY) continue;
                    if (innerSubPath.maxX < outerSubPath.minX) continue;
                    if (innerSubPath.maxY < outerSubPath.minY) continue;

                    // True when the two subpaths wind in opposite directions. Later walks along
                    // the inner subpath step the other way in that case, so the stitched piece
                    // keeps a consistent direction.
                    bool requireReversed = outerSubPath.clockwise != innerSubPath.clockwise;

                    // Built the same way as the outer dictionary. Here it answers which inner
                    // index, if any, holds a given outer vertex.
                    Dictionary<PointRef, int> innerPointToIndexDict = new Dictionary<PointRef, int>(new PointRefComparer());
                    for (int p = 0; p < innerSubPath.points.Count - 1; p++)
                    {
                        PointRef pRef = new PointRef(innerSubPath.points[p]);
                        if (innerPointToIndexDict.ContainsKey(pRef))
                        {
                            System.Console.Write("Error in SVGFile.ResolveSubPathOverlaps: duplicate point ref added");
                        }
                        innerPointToIndexDict.Add(pRef, p);
                    }

                    // Holds one entry per outer vertex 0 to Count-2, in order. Its Count is the
                    // modulus used for every circular step along the outer subpath below.
                    List<PointClassification> spPointClassificationArray = new List<PointClassification>();

                    // bLastPointInside is true right after a shared vertex and false after a
                    // non-shared one. bLastOuterPointInside holds the side of the most recent
                    // non-shared vertex. Together they detect a side change between two
                    // consecutive non-shared vertices.
                    bool bLastPointShared = true;
                    bool bLastPointInside = true;
                    bool bDetectedInternalContour = false;
                    bool bLastOuterPointInside = false;
                    int numSharedPoints = 0;
                    int numInsidePoints = 0;
                    int numOutsidePoints = 0;

                    for (int p = 0; p < outerSubPath.points.Count - 1; p++)
                    {
                        int otherSubPathIndex = -1; // index of a shared point in the other path
                        // A shared vertex records where it sits in the inner subpath. The
                        // adjacency checks later compare these inner indices between consecutive
                        // outer vertices.
                        if (innerPointToIndexDict.TryGetValue(new PointRef(outerSubPath.points[p]), out otherSubPathIndex))
                        {
                            spPointClassificationArray.Add(new PointClassification(PointClassification.Classification.shared, otherSubPathIndex));
                            bLastPointShared = true;
                            bLastPointInside = true;
                            numSharedPoints++;
                        }
                        else
                        {
                            if (bLastPointShared == true)
                            {
                                // Even-odd test of this outer vertex against the inner subpath,
                                // with its bounding box applied first. "inside" in the
                                // classification means inside the inner subpath.
                                bool bCurrentPointInside = IsPointInSubPath(outerSubPath.points[p], innerSubPath);

                                // Flags an internal contour when two consecutive non-shared outer
                                // vertices lie on opposite sides of the inner boundary with no
                                // shared vertex between them. The edge between them crosses the
                                // inner subpath somewhere other than a shared point. The first
                                // vertex cannot trigger this, because bLastPointInside starts as
                                // true.
                                if ((bLastPointInside == false) && (bLastOuterPointInside != bCurrentPointInside))
                                {
                                    bDetectedInternalContour = true;
                                }

                                bLastOuterPointInside = bCurrentPointInside;
                                bLastPointInside = false;
                            }
                            // Uses the side of the most recent test, so the counts below tally
                            // every non-shared vertex on the side it was found on.
                            spPointClassificationArray.Add(new PointClassification(bLastOuterPointInside ? PointClassification.Classification.inside : PointClassification.Classification.outside, -1));

                            if (bLastOuterPointInside) numInsidePoints++;
                            else numOutsidePoints++;
                        }
                    }

                    // With no vertex in common the pair is left as it is, even when one subpath
                    // lies wholly inside the other, because the splitting below needs shared
                    // vertices to stitch pieces together.
                    if (numSharedPoints == 0)
                    {
                        continue;
                    }
                    // When the boundaries cross away from shared vertices and most of the outer
                    // subpath lies outside the inner one, the pair is skipped rather than split.
                    if (bDetectedInternalContour && (numOutsidePoints > numInsidePoints))
                    {
                        continue;
                    }

                    // if the shapes are identical copies, remove this one
                    if (numInsidePoints == 0 && numOutsidePoints == 0 && outerSubPath.points.Count == innerSubPath.points.Count &&
                        outerSubPath.minX == innerSubPath.minX && outerSubPath.maxX == innerSubPath.maxX && outerSubPath.minY == innerSubPath.minY && outerSubPath.maxY == innerSubPath.maxY)
                    {
                        // find our start point in the other shape
                        int inIndex = 0;
                        // Looks for the outer subpath's first vertex in the inner subpath. If it
                        // is absent, inIndex ends equal to Count and the copy check is dropped.
                        for (; inIndex < innerSubPath.points.Count; inIndex++)
                        {
                            if (innerSubPath.points[inIndex].X == outerSubPath.points[0].X && innerSubPath.points[inIndex].Y == outerSubPath.points[0].Y)
                            {
                                break;
                            }
                        }
                        // Only reached when every outer vertex is shared, the vertex counts match
                        // and the bounding boxes are equal.
                        if (inIndex != innerSubPath.points.Count)
                        {
                            int p = 1; // skip the first point (we know it is equal at this point)
                            for (; p < outerSubPath.points.Count; p++)
                            {
                                // Steps through the inner subpath backward when the windings
                                // differ and forward otherwise, modulo the full Count. For
                                // example, outer A,B,C,A against inner A,B,C,A with equal winding
                                // gives inIndex 0, then 1, 2 and 3, and every vertex matches.
                                inIndex = requireReversed ? (inIndex + innerSubPath.points.Count - 1) % innerSubPath.points.Count : (inIndex + 1) % innerSubPath.points.Count;
                                if (innerSubPath.points[inIndex].X != outerSubPath.points[p].X ||
                                    innerSubPath.points[inIndex].Y != outerSubPath.points[p].Y)
                                {
                                    break;
                                }
                            }
                            // On a full match the earlier subpath at j is removed and the outer
                            // one is kept. j-- makes the next j++ land on the entry that slid down
                            // into j. i-- follows the outer subpath, which moved down one place.
                            if (p == outerSubPath.points.Count)
                            {
                                _subpaths.RemoveAt(j);
                                j--;
                                i--;
                                continue;
                            }
                        }
                    }

                    // if all but 1 or 2 points in the source are shared with the other shape, we need to do a little extra work to resolve the overlap -
                    // we need to find if the source subpath should be removed, or rewritten as 2 non overlapping shapes
                    if (numInsidePoints == 0 && spPointClassificationArray.Count > 0)
                    {
                        // No outer vertex lies inside the inner subpath, so the outer subpath runs
                        // along the inner boundary or outside it. This block decides whether the
                        // pair still needs splitting.
                        bool excluded = false;
                        int lastSharedPointIndex = -1;
                        // Runs Count+1 times, so the last classification is also compared with the
                        // first, which closes the loop around the outer subpath.
                        for (int p = 0; p < spPointClassificationArray.Count + 1; p++)
                        {
                            int circularIndex = p % spPointClassificationArray.Count;
                            if (spPointClassificationArray[circularIndex].classification == PointClassification.Classification.shared)
                            {
                                int innerIndex = spPointClassificationArray[circularIndex].indexInOtherSubPath;
                                // Two consecutive shared outer vertices must map to the same inner
                                // vertex or to neighbours, modulo the Count-1 unique inner
                                // vertices. With an inner Count of 7 (6 unique), 5 followed by 0
                                // counts as adjacent because (5+1)%6 is 0, while 1 followed by 4
                                // is neither 2 nor 0, so excluded is set.
                                if ((lastSharedPointIndex != -1) && (lastSharedPointIndex != innerIndex) && ((lastSharedPointIndex + 1) % (innerSubPath.points.Count - 1) != innerIndex) && ((lastSharedPointIndex + (innerSubPath.points.Count - 2)) % (innerSubPath.points.Count - 1) != innerIndex))
                                {
                                    // we have 2 gaps between the last and current shared point, so we need to split into 2 shapes
                                    excluded = true;
                                    break;
                                }
                                lastSharedPointIndex = innerIndex;
                            }
                            else
                            {
                                // A non-shared vertex breaks the chain, so the next shared vertex
                                // is not compared with the one before this gap.
                                lastSharedPointIndex = -1;
                            }
                        }

                        if (excluded == false)
                        {
                            int insideCount = 0;
                            int outsideCount = 0;
                            // Counts the inner vertices that are not shared with the outer
                            // subpath, split by whether they lie inside the outer one. If more lie
                            // outside, the pair is skipped without changes.
                            for (int p = 0; p < innerSubPath.points.Count - 1; p++)
                            {
                                if (outerPointToIndexDict.ContainsKey(new PointRef(innerSubPath.points[p])) == false)
                                {
                                    if (IsPointInSubPath(innerSubPath.points[p], outerSubPath))
                                    {
                                        insideCount++;
                                    }
                                    else
                                    {
                                        outsideCount++;
                                    }
                                }
                            }
                            if (outsideCount > insideCount)
                            {
                                continue;
                            }
                        }
                    }

                    // sub-divide the contour.
                    // we need to iterate over each sub-curve, adding seperate points that have not been visited before into a new points array.
                    // we create points arrays such that each shape is completely solid.
                    // if during contour traversal we encounter another shape, we sub-divide that shape too.

                    List<SubPath> subPathsResultOuterArray = new List<SubPath>();
                    // Three result groups. The inner group collects the pieces built when the next
                    // run is classified inside. The outer group collects the pieces built when it
                    // is classified outside. The after group gets the single running result,
                    // subPathResult, once the walk ends.
                    List<SubPath> subPathsResultInnerArray = new List<SubPath>();
                    List<SubPath> subPathsResultOuterAfterArray = new List<SubPath>();
                    SubPath subPathResult = new SubPath();

                    // go through each point in the stream and group contiguous points depending if they are inside/outside

                    // find the index of a shared point
                    int startIndex = 0;
                    // The walk starts at a shared vertex, so every piece starts and ends on a
                    // vertex both subpaths contain. numSharedPoints is above zero here, so such a
                    // vertex exists.
                    for (; (startIndex < spPointClassificationArray.Count) && (spPointClassificationArray[startIndex].classification != PointClassification.Classification.shared); startIndex++)
                    {
                    }

                    if (startIndex != spPointClassificationArray.Count)
                    {
                        int index = startIndex;

                        do
                        {
                            // localStartIndex ends up as the last shared vertex of the current
                            // run, the point where the walk leaves the shared boundary.
                            int localStartIndex = index;
                            int innerIndex = spPointClassificationArray[index].indexInOtherSubPath;
                            int lastSharedPointIndex2 = innerIndex;

                            bool neighbourNotFound = false;

                            do
                            {
                                // Shared vertices along the run go straight into the running
                                // result.
                                subPathResult.AddPointIfDifferent(new Vector2(outerSubPath.points[index].X, outerSubPath.points[index].Y));

                                localStartIndex = index;
                                index = (index + 1) % spPointClassificationArray.Count;
                                lastSharedPointIndex2 = innerIndex;
                                innerIndex = spPointClassificationArray[index].indexInOtherSubPath;

                                // The next vertex is flagged when its inner index is not equal or
                                // adjacent to the previous one. For a non-shared vertex the inner
                                // index is -1, which never matches, but the classification test
                                // after the loop takes precedence in that case.
                                if ((lastSharedPointIndex2 != innerIndex) && ((lastSharedPointIndex2 + 1) % (innerSubPath.points.Count - 1) != innerIndex) && ((lastSharedPointIndex2 + (innerSubPath.points.Count - 2)) % (innerSubPath.points.Count - 1) != innerIndex))
                                {
                                    neighbourNotFound = true;
                                }
                                // continue until we find a non-shared point, or wrap around
                            } while ((index != startIndex) && ((spPointClassificationArray[index].classification == PointClassification.Classification.shared) && (neighbourNotFound == false)));

                            bool isOutside;

                            // An inside run, or a jump between non-adjacent shared vertices, sets
                            // isOutside to true. An outside run sets it to false. The two branches
                            // below build the piece in different ways.
                            if (spPointClassificationArray[index].classification == PointClassification.Classification.inside)
                            {
                                isOutside = true;
                            }
                            else if (spPointClassificationArray[index].classification == PointClassification.Classification.outside)
                            {
                                isOutside = false;
                            }
                            else if (neighbourNotFound == true)
                            {
                                isOutside = true;
                            }
                            else
                            {
                                // Here the walk has wrapped back to startIndex through adjacent
                                // shared vertices only, so there is no further piece to cut and
                                // the outer do loop ends.
                                if (index == startIndex)
                                {
                                    break;
                                }
                                else
                                {
                                    System.Console.WriteLine("SVGFile.ResolveSubPathOverlaps - error processing edge crossings");
                                    break;
                                }
                            }

                            // create a shape from the current shared point list and the classifications in the other shape.
                            // if the point list has 3 or fewer points, don't create a shape

                            List<Vector2> tmpOuterList = new List<Vector2>();

                            // Despite its name this is an index into the outer subpath: the shared
                            // vertex where the walk left the shared boundary.
                            int innerDirExitIndex = localStartIndex;
                            int indexEnter;

                            if (isOutside)
                            {
                                tmpOuterList.Add(new Vector2(outerSubPath.points[innerDirExitIndex].X, outerSubPath.points[innerDirExitIndex].Y)); //outer index

                                // walk around the points in the outer shape that are outside the inner shape to form a closed shape
                                if (requireReversed == true)
                                {
                                    // Opposite windings: copy the outer vertices of the run
                                    // forward until the next shared vertex, which becomes
                                    // indexEnter.
                                    while (spPointClassificationArray[index].classification != PointClassification.Classification.shared)
                                    {
                                        tmpOuterList.Add(new Vector2(outerSubPath.points[index].X, outerSubPath.points[index].Y)); //outer index
                                        index = (index + 1) % spPointClassificationArray.Count;
                                    }

                                    indexEnter = index;
                                    tmpOuterList.Add(new Vector2(outerSubPath.points[indexEnter].X, outerSubPath.points[indexEnter].Y)); //outer index

                                    int innerDirEnterIndex;
                                    // Finds where the entry vertex sits in the inner subpath. If
                                    // the lookup fails, it falls back to the inner index of the
                                    // last shared vertex before the run.
                                    if (innerPointToIndexDict.TryGetValue(new PointRef(outerSubPath.points[indexEnter]), out innerDirEnterIndex) == false)
                                    {
                                        innerDirEnterIndex = lastSharedPointIndex2;
                                    }
                                    // Steps one place forward in the inner subpath, so the entry
                                    // vertex is not added a second time.
                                    innerDirEnterIndex = (innerDirEnterIndex + 1) % (innerSubPath.points.Count - 1);

                                    // Adds inner vertices moving forward. It stops before an inner
                                    // vertex that the outer subpath also contains, or when the
                                    // walk wraps back to the exit vertex's inner index.
                                    do
                                    {
                                        tmpOuterList.Add(new Vector2(innerSubPath.points[innerDirEnterIndex].X, innerSubPath.points[innerDirEnterIndex].Y)); //inner index
                                        innerDirEnterIndex = (innerDirEnterIndex + 1) % (innerSubPath.points.Count - 1);

                                        // check if we have circularised back to the enter points
                                        if (innerDirEnterIndex == lastSharedPointIndex2)
                                        {
                                            break;
                                        }

                                        // walk around the inner shape collecting edges until we find a neighbour that is being used in the outer shape
                                    } while (outerPointToIndexDict.ContainsKey(new PointRef(innerSubPath.points[innerDirEnterIndex])) == false);
                                }
                                else
                                {
                                    // find the next shared point
                                    int innerDirEnterIndex = lastSharedPointIndex2;

                                    // Same winding: starting just past the exit vertex's inner
                                    // index, collect inner vertices forward until reaching one the
                                    // outer subpath also contains. That vertex is not added, and
                                    // its outer index becomes the entry point.
                                    innerDirEnterIndex = (innerDirEnterIndex + 1) % (innerSubPath.points.Count - 1);
                                    for (; innerDirEnterIndex != lastSharedPointIndex2; innerDirEnterIndex = (innerDirEnterIndex + 1) % (innerSubPath.points.Count - 1))
                                    {
                                        // walk around the inner shape collecting edges until we find a neighbour that is being used in the outer shape
                                        if (outerPointToIndexDict.ContainsKey(new PointRef(innerSubPath.points[innerDirEnterIndex])))
                                        {
                                            // if the point is shared, add it and exit
                                            break;
                                        }
                                        tmpOuterList.Add(new Vector2(innerSubPath.points[innerDirEnterIndex].X, innerSubPath.points[innerDirEnterIndex].Y)); //inner index

                                    }

                                    // Converts the inner vertex where the walk stopped to its
                                    // outer index. If the outer subpath lacks it, the exit vertex
                                    // is used as the entry.
                                    if (outerPointToIndexDict.TryGetValue(new PointRef(innerSubPath.points[innerDirEnterIndex]), out indexEnter) == false)
                                    {
                                        indexEnter = innerDirExitIndex;
                                    }

                                    // we need to circulate around the other array until we find the first shared dir enter index. we then move backwards
                                    index = indexEnter;
                                    // Walks the outer subpath backward from the entry to the exit
                                    // vertex, so the piece closes along the outer run in reverse.
                                    do
                                    {
                                        tmpOuterList.Add(new Vector2(outerSubPath.points[index].X, outerSubPath.points[index].Y)); //outer index
                                        index = (index + spPointClassificationArray.Count - 1) % spPointClassificationArray.Count;
                                        if (index == innerDirExitIndex)
                                        {
                                            break;
                                        }
                                    } while (index != innerDirExitIndex);
                                }

                                // Repeats the exit vertex, so the piece ends where it began,
                                // matching the repeated-first-point layout of closed subpaths.
                                tmpOuterList.Add(new Vector2(outerSubPath.points[innerDirExitIndex].X, outerSubPath.points[innerDirExitIndex].Y));

                                // The first vertex is stored twice, so more than 3 entries means
                                // at least a triangle. Shorter lists are dropped.
                                if (tmpOuterList.Count > 3)
                                {
                                    SubPath tmpSubPath = new SubPath();
                                    tmpSubPath.points = tmpOuterList;
                                    // fix up degenerate edges into circles
                                    CollapseDegenerateEdges(tmpSubPath);
                                    tmpSubPath.CalcProperties();
                                    CheckForDuplicatePoints(tmpSubPath);
                                    subPathsResultInnerArray.Add(tmpSubPath);
                                }

                                // walk forwards from the exit point to the enter point, adding the outer points to the result
                                index = localStartIndex;
                                // The running result follows the outer subpath forward from the
                                // exit vertex to the entry vertex, including the run just cut out.
                                do
                                {
                                    subPathResult.AddPointIfDifferent(new Vector2(outerSubPath.points[index].X, outerSubPath.points[index].Y));
                                    index = (index + 1) % spPointClassificationArray.Count;
                                } while (index != indexEnter);
                                subPathResult.AddPointIfDifferent(new Vector2(outerSubPath.points[index].X, outerSubPath.points[index].Y));
                            }
                            else
                            {
                                // Outside run: the piece starts at the exit vertex and copies
                                // outer vertices forward until a shared vertex or a wrap back to
                                // the exit.
                                tmpOuterList.Add(new Vector2(outerSubPath.points[innerDirExitIndex].X, outerSubPath.points[innerDirExitIndex].Y)); //outer index

                                // walk around the points in the outer shape that are outside the inner shape to form a closed shape
                                while ((index != innerDirExitIndex) && (spPointClassificationArray[index].classification != PointClassification.Classification.shared))
                                {
                                    tmpOuterList.Add(new Vector2(outerSubPath.points[index].X, outerSubPath.points[index].Y)); //outer index
                                    index = (index + 1) % spPointClassificationArray.Count;
                                }
                                indexEnter = index;

                                // The walk back along the inner subpath starts at the entry
                                // vertex's inner index.
                                int innerDirEnterIndex = spPointClassificationArray[indexEnter].indexInOtherSubPath;

                                do
                                {
                                    tmpOuterList.Add(new Vector2(innerSubPath.points[innerDirEnterIndex].X, innerSubPath.points[innerDirEnterIndex].Y)); //inner index

                                    // Steps backward when the windings match and forward when they
                                    // differ. Backward uses +(Count-2) modulo Count-1: with 6
                                    // unique vertices, index 0 steps to (0+5)%6 = 5.
                                    innerDirEnterIndex = requireReversed ? (innerDirEnterIndex + 1) % (innerSubPath.points.Count - 1) : (innerDirEnterIndex + (innerSubPath.points.Count - 2)) % (innerSubPath.points.Count - 1);

                                } while ((innerDirEnterIndex != lastSharedPointIndex2) && (outerPointToIndexDict.ContainsKey(new PointRef(innerSubPath.points[innerDirEnterIndex])) == false));
                                tmpOuterList.Add(new Vector2(outerSubPath.points[innerDirExitIndex].X, outerSubPath.points[innerDirExitIndex].Y));

                                // Same rule of more than 3 entries. These pieces go into the outer
                                // result group.
                                if (tmpOuterList.Count > 3)
                                {
                                    SubPath tmpSubPath = new SubPath();
                                    tmpSubPath.points = tmpOuterList;
                                    // fix up degenerate edges into circles
                                    CollapseDegenerateEdges(tmpSubPath);
                                    tmpSubPath.CalcProperties();
                                    subPathsResultOuterArray.Add(tmpSubPath);
                                }

                                // The running result replaces the outside run with the inner
                                // boundary. It walks from the exit's inner index, in the direction
                                // opposite to the piece above, to the entry vertex's inner index,
                                // which is then added.
                                int inIndex = lastSharedPointIndex2;
                                int indexExit = spPointClassificationArray[index].indexInOtherSubPath;
                                innerDirEnterIndex = inIndex;
                                do
                                {
                                    subPathResult.AddPointIfDifferent(new Vector2(innerSubPath.points[innerDirEnterIndex].X, innerSubPath.points[innerDirEnterIndex].Y));

                                    innerDirEnterIndex = requireReversed ? (innerDirEnterIndex + (innerSubPath.points.Count - 2)) % (innerSubPath.points.Count - 1) : (innerDirEnterIndex + 1) % (innerSubPath.points.Count - 1);
                                } while (innerDirEnterIndex != indexExit);
                                subPathResult.AddPointIfDifferent(new Vector2(innerSubPath.points[innerDirEnterIndex].X, innerSubPath.points[innerDirEnterIndex].Y));
                            }

                            // The next run starts from the entry vertex. The loop ends once that
                            // vertex is the starting shared vertex again.
                            index = indexEnter;
                        } while (index != startIndex);

                        // Closes the running result on the start vertex. subPathResult is built
                        // once for the whole walk and always goes into the after group.
                        subPathResult.AddPointIfDifferent(new Vector2(outerSubPath.points[startIndex].X, outerSubPath.points[startIndex].Y));

                        subPathResult.CalcProperties();
                        subPathsResultOuterAfterArray.Add(subPathResult);

                        // Cleans up each group: pieces below the area threshold are dropped, and
                        // pieces SplitSubPathIntoConvexShapes breaks into several are replaced by
                        // their parts that are large enough. anySplitShapes records whether any
                        // parts were inserted.
                        bool anySplitShapes = false;
                        for (int p = 0; p < subPathsResultOuterArray.Count; p++)
                        {
                            if (IsSubShapeTooSmall(subPathsResultOuterArray[p], SVG_default_area_threshold))
                            {
                                subPathsResultOuterArray.RemoveAt(p);
                                p--;
                            }
                            else
                            {
                                List<SubPath> splitList = SplitSubPathIntoConvexShapes(subPathsResultOuterArray[p]);
                                if (splitList.Count > 1)
                                {
                                    for (int k = 0; k < splitList.Count; k++)
                                    {
                                        if (IsSubShapeTooSmall(splitList[k], SVG_default_area_threshold))
                                        {
                                            splitList.RemoveAt(k);
                                            k--;
                                        }
                                    }
                                    subPathsResultOuterArray.RemoveAt(p);
                                    subPathsResultOuterArray.InsertRange(p, splitList);
                                    // Moves p past the inserted parts. With [A,B], A split into 3
                                    // kept parts gives [a1,a2,a3,B] and p = 2, so p++ reaches B.
                                    // If every part was too small, p drops by one and the loop's
                                    // p++ lands on B, which slid into A's place.
                                    p += splitList.Count - 1;
                                    if (splitList.Count > 0) anySplitShapes = true;
                                }
                            }
                        }

                        // Same cleanup for the pieces built when the next run was inside.
                        for (int p = 0; p < subPathsResultInnerArray.Count; p++)
                        {
                            if (IsSubShapeTooSmall(subPathsResultInnerArray[p], SVG_default_area_threshold))
                            {
                                subPathsResultInnerArray.RemoveAt(p);
                                p--;
                            }
                            else
                            {
                                List<SubPath> splitList = SplitSubPathIntoConvexShapes(subPathsResultInnerArray[p]);
                                if (splitList.Count > 1)
                                {
                                    for (int k = 0; k < splitList.Count; k++)
                                    {
                                        if (IsSubShapeTooSmall(splitList[k], SVG_default_area_threshold))
                                        {
                                            splitList.RemoveAt(k);
                                            k--;
                                        }
                                    }
                                    subPathsResultInnerArray.RemoveAt(p);
                                    subPathsResultInnerArray.InsertRange(p, splitList);
                                    p += splitList.Count - 1;
                                    if (splitList.Count > 0) anySplitShapes = true;
                                }
                            }
                        }

                        // Same cleanup for the running result.
                        for (int p = 0; p < subPathsResultOuterAfterArray.Count; p++)
                        {
                            if (IsSubShapeTooSmall(subPathsResultOuterAfterArray[p], SVG_default_area_threshold))
                            {
                                subPathsResultOuterAfterArray.RemoveAt(p);
                                p--;
                            }
                            else
                            {
                                List<SubPath> splitList = SplitSubPathIntoConvexShapes(subPathsResultOuterAfterArray[p]);
                                if (splitList.Count > 1)
                                {
                                    for (int k = 0; k < splitList.Count; k++)
                                    {
                                        if (IsSubShapeTooSmall(splitList[k], SVG_default_area_threshold))
                                        {
                                            splitList.RemoveAt(k);
                                            k--;
                                        }
                                    }
                                    subPathsResultOuterAfterArray.RemoveAt(p);
                                    subPathsResultOuterAfterArray.InsertRange(p, splitList);
                                    p += splitList.Count - 1;
                                    if (splitList.Count > 0) anySplitShapes = true;
                                }
                            }
                        }

                        // the overlap has been successfully resolved.

                        // remove the other subpath
                        _subpaths.RemoveAt(j);
                        // The inner subpath at j is replaced by the inside pieces. j and i move by
                        // Count-1 so that i still points at the outer subpath. For example, i=3,
                        // j=1 and 2 pieces give j=2 and i=4. With no pieces, i drops to 2.
                        _subpaths.InsertRange(j, subPathsResultInnerArray);
                        j += subPathsResultInnerArray.Count - 1;
                        i += subPathsResultInnerArray.Count - 1;

                        // replace this subpath with the new ones
                        _subpaths.RemoveAt(i);
                        // The outer subpath is replaced by the outside pieces, with the running
                        // result pieces placed right after them.
                        _subpaths.InsertRange(i, subPathsResultOuterArray);
                        if (subPathsResultOuterAfterArray.Count > 0)
                        {
                            _subpaths.InsertRange(i + subPathsResultOuterArray.Count, subPathsResultOuterAfterArray);
                        }

                        // do another pass to find any overlaps of the new shapes
                        if (anySplitShapes)
                        {
                            // When splitting created new subpaths, the whole list is run through
                            // intersection insertion and ResolveSubPathSelfIntersections again.
                            AddPointsAtIntersections(_subpaths, 0, -1);

                            if (ResolveSubPathSelfIntersections(_subpaths))
                            {
                                // reset the outer loop if we successfully fixed an overlap
                                i = 0;
                                // With i and j at 0, the j loop ends after its next increment and
                                // the outer loop carries on from i = 1, rescanning the changed
                                // list from the start.
                                j = 0;
                            }
                        }

                        // regenerate the points dictionary
                        outerPointToIndexDict = new Dictionary<PointRef, int>(new PointRefComparer());
                        // Rebuilt from the entry now at index i, which is the first inserted piece
                        // when there is one. The remaining j iterations compare that entry with
                        // the earlier subpaths. Unlike the first build, this uses Add with no
                        // duplicate message first.
                        for (int p = 0; p < _subpaths[i].points.Count - 1; p++)
                        {
                            outerPointToIndexDict.Add(new PointRef(_subpaths[i].points[p]), p);
                        }

                        outerSubPath = _subpaths[i];
                        CheckForDuplicatePoints(outerSubPath);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray casting: it counts how many edges cross a ray running from the test point
        /// in the +X direction. An odd count means inside. A null subpath counts as outside.
        /// </summary>
        private static bool IsPointInSubPath(Vector2 _testpoint, SubPath _subpath)
        {
            if (_subpath == null)
            {
                return false;
            }

            // The bounding box test is inclusive, so a point on the box edge goes on to the edge
            // loop.
            if ((_testpoint.X < _subpath.minX) || (_testpoint.X > _subpath.maxX) || (_testpoint.Y < _subpath.minY) || (_testpoint.Y > _subpath.maxY))
            {
                return false;
            }

            bool bIsInSubpath = false;

            // Pairs each entry with the next one. The closing edge comes from the last stored
            // point, which repeats the first.
            for (int p = 0; p < _subpath.points.Count - 1; p++)
            {
                Vector2 pointA = _subpath.points[p];
                Vector2 pointB = _subpath.points[p + 1];

                // An edge entirely to the left of the point cannot cross a ray that runs to the
                // right.
                if ((pointA.X < _testpoint.X) && (pointB.X < _testpoint.X))
                {
                    // due to winding, we do not need to explicitly handle the point on the right being to the right.
                    continue;
                }

                // Half-open straddle test: an endpoint exactly at the test Y counts as being above
                // it. A vertex on the ray is then counted for only one of its two edges, which
                // keeps the parity right.
                if ((pointA.Y < _testpoint.Y) != (pointB.Y < _testpoint.Y))
                {
                    float yFrac = 0.0f;

                    // there is an edge crossing that straddles the test point
                    float yDiff = pointB.Y - pointA.Y;

                    // if the differences between b and a are 0,0, ignore this shape
                    if (yDiff != 0.0f)
                    {
                        // we chose .Y as the y diff is less likely to be 0 than .X (consider the case of stacked rectangles)
                        yFrac = (_testpoint.Y - pointA.Y) / yDiff;
                        if ((yFrac >= 0.0f) && (yFrac <= 1.0f))
                        {
                            // X of the edge at the test point's Y, found by linear interpolation
                            // along the edge.
                            float xFrac = ((pointB.X - pointA.X) * yFrac) + pointA.X;
                            // For example, with square (0,0),(10,0),(10,10),(0,10),(0,0) and point
                            // (5,5), only edge (10,0)-(10,10) counts: yFrac 0.5 gives x = 10,
                            // which is at least 5, so the result is inside. A point lying exactly
                            // on a right-hand edge also counts as inside.
                            if (xFrac >= _testpoint.X)
                            {
                                // the edge crosses the ray to the right of the test point
                                bIsInSubpath = !bIsInSubpath;
                            }
                        }
                    }
                }
            }

            return bIsInSubpath;
        }

        /// <summary>
        /// Splits a loose numeric list into number strings without converting them. Any character
        /// that cannot continue a number ends it and is then re-read as a possible start. Returns
        /// null when the input is null or contains no numbers, never an empty array.
        /// </summary>
        public static string[] ParseValueList(string _str)
        {
            if (_str == null)
            {
                return null;
            }
            List<string> strings = new List<string>();

            int c = 0;
            char currentCharacterInString = '\0'; // current char in the string
            bool hasDot = false; // parsing a dot?
            bool hasExponent = false; // parsing an exponent?
            int startOffset = -1; // start of the latest number

            for (; c < _str.Length; c++)
            {
                currentCharacterInString = _str[c];

                // A number can start only with a digit, '-' or '.'. '+' and separators such as
                // spaces or commas are skipped, so "+5" gives "5".
                if (startOffset == -1)
                {
                    // attempting to parse a number
                    if (char.IsDigit(currentCharacterInString) || (currentCharacterInString == '-') || (currentCharacterInString == '.'))
                    {
                        // start of a new number
                        startOffset = c;
                        // A leading dot counts as the number's single dot, so ".5.5" splits into
                        // ".5" and ".5".
                        if (currentCharacterInString == '.')
                        {
                            hasDot = true;
                        }
                    }
                    else
                    {
                        // do nothing - we're not parsing a number
                    }
                }
                else
                {
                    // parsing a number
                    if (char.IsDigit(currentCharacterInString) || (currentCharacterInString == 'e') || (currentCharacterInString == 'E') || ((currentCharacterInString == '.') && (hasDot == false)) || ((currentCharacterInString == '-') && hasExponent))
                    {
                        // digit, single dot, and/or exponent that directly follows an exponent
                    }
                    else
                    {
                        // non digit - time to emit a value
                        string v = _str.Substring(startOffset, c - startOffset);
                        // A number may continue with digits, 'e' or 'E', one dot, and '-' only
                        // right after an exponent letter. So "1e-3" stays whole, while "10-5.5.3"
                        // gives "10", "-5.5" and ".3".
                        strings.Add(v);

                        startOffset = -1; // reset to parsing a number mode
                        hasDot = false;
                        hasExponent = false;
                        // The for loop's c++ brings the same character back with startOffset
                        // reset. Without this step, a '-' or '.' that starts the next number would
                        // be lost. No infinite loop results, because on the re-read the character
                        // either starts a number or is skipped.
                        c--; // un-read this character
                        continue;
                    }
                    // reset start and exponent condition
                    hasExponent = false;
                    // hasExponent is cleared on every accepted character and set again only by 'e'
                    // or 'E', so only the character right after the exponent letter may be a '-'.
                    if (currentCharacterInString == '.')
                    {
                        hasDot = true;
                    }
                    else if (currentCharacterInString == 'e' || currentCharacterInString == 'E')
                    {
                        hasExponent = true;
                    }
                }
            }

            // emit the last number
            if (startOffset != -1)
            {
                // The loop has ended with c equal to the string length, so the final number runs
                // to the end of the input.
                string v2 = _str.Substring(startOffset, c - startOffset);
                strings.Add(v2);
            }

            if (strings.Count > 0)
            {
                string[] result = new string[strings.Count];
                for (int i = 0; i < strings.Count; i++)
                {
                    result[i] = strings[i];
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Fills the shared static keyword table once. Keys are lowercase names and values are
        /// 24-bit 0xRRGGBB with no alpha byte. ParseColourKeyword appends the alpha.
        /// </summary>
        public static void SetupSVGColourTable()
        {
            // Fast path with no lock once the table exists.
            if (SVG_colour_table != null)
            {
                return;
            }

            lock (m_ColourTableMutex)
            {
                // The second check inside the lock stops a thread that waited on the lock from
                // rebuilding a table that another thread has just published.
                if (SVG_colour_table != null)
                {
                    // double-check
                    return;
                }

                SVG_colour_table = new Dictionary<string, uint>
                {
                    { "aliceblue", 0xF0F8FF },
                    { "antiquewhite", 0xFAEBD7 },
                    { "aqua", 0x00FFFF },
                    { "aquamarine", 0x7FFFD4 },
                    { "azure", 0xF0FFFF },
                    { "beige", 0xF5F5DC },
                    { "bisque", 0xFFE4C4 },
                    { "black", 0x000000 },
                    { "blanchedalmond", 0xFFEBCD },
                    { "blue", 0x0000FF },
                    { "blueviolet", 0x8A2BE2 },
                    { "brown", 0xA52A2A },
                    { "burlywood", 0xDEB887 },
                    { "cadetblue", 0x5F9EA0 },
                    { "chartreuse", 0x7FFF00 },
                    { "chocolate", 0xD2691E },
                    { "coral", 0xFF7F50 },
                    { "cornflowerblue", 0x6495ED },
                    { "cornsilk", 0xFFF8DC },
                    { "crimson", 0xDC143C },
                    { "cyan", 0x00FFFF },
                    { "darkblue", 0x00008B },
                    { "darkcyan", 0x008B8B },
                    { "darkgoldenrod", 0xB8860B },
                    { "darkgray", 0xA9A9A9 },
                    { "darkgreen", 0x006400 },
                    { "darkgrey", 0xA9A9A9 },
                    { "darkkhaki", 0xBDB76B },
                    { "darkmagenta", 0x8B008B },
                    { "darkolivegreen", 0x556B2F },
                    { "darkorange", 0xFF8C00 },
                    { "darkorchid", 0x9932CC },
                    { "darkred", 0x8B0000 },
                    { "darksalmon", 0xE9967A },
                    { "darkseagreen", 0x8FBC8F },
                    { "darkslateblue", 0x483D8B },
                    { "darkslategray", 0x2F4F4F },
                    { "darkslategrey", 0x2F4F4F },
                    { "darkturquoise", 0x00CED1 },
                    { "darkviolet", 0x9400D3 },
                    { "deeppink", 0xFF1493 },
                    { "deepskyblue", 0x00BFFF },
                    { "dimgray", 0x696969 },
                    { "dimgrey", 0x696969 },
                    { "dodgerblue", 0x1E90FF },
                    { "firebrick", 0xB22222 },
                    { "floralwhite", 0xFFFAF0 },
                    { "forestgreen", 0x228B22 },
                    { "fuchsia", 0xFF00FF },
                    { "gainsboro", 0xDCDCDC },
                    { "ghostwhite", 0xF8F8FF },
                    { "gold", 0xFFD700 },
                    { "goldenrod", 0xDAA520 },
                    { "gray", 0x808080 },
                    { "green", 0x008000 },
                    { "greenyellow", 0xADFF2F },
                    { "grey", 0x808080 },
                    { "honeydew", 0xF0FFF0 },
                    { "hotpink", 0xFF69B4 },
                    { "indianred", 0xCD5C5C },
                    { "indigo", 0x4B0082 },
                    { "ivory", 0xFFFFF0 },
                    { "khaki", 0xF0E68C },
                    { "lavender", 0xE6E6FA },
                    { "lavenderblush", 0xFFF0F5 },
                    { "lawngreen", 0x7CFC00 },
                    { "lemonchiffon", 0xFFFACD },
                    { "lightblue", 0xADD8E6 },
                    { "lightcoral", 0xF08080 },
                    { "lightcyan", 0xE0FFFF },
                    { "lightgoldenrodyellow", 0xFAFAD2 },
                    { "lightgray", 0xD3D3D3 },
                    { "lightgreen", 0x90EE90 },
                    { "lightgrey", 0xD3D3D3 },
                    { "lightpink", 0xFFB6C1 },
                    { "lightsalmon", 0xFFA07A },
                    { "lightseagreen", 0x20B2AA },
                    { "lightskyblue", 0x87CEFA },
                    { "lightslategray", 0x778899 },
                    { "lightslategrey", 0x778899 },
                    { "lightsteelblue", 0xB0C4DE },
                    { "lightyellow", 0xFFFFE0 },
                    { "lime", 0x00FF00 },
                    { "limegreen", 0x32CD32 },
                    { "linen", 0xFAF0E6 },
                    { "magenta", 0xFF00FF },
                    { "maroon", 0x800000 },
                    { "mediumaquamarine", 0x66CDAA },
                    { "mediumblue", 0x0000CD },
                    { "mediumorchid", 0xBA55D3 },
                    { "mediumpurple", 0x9370DB },
                    { "mediumseagreen", 0x3CB371 },
                    { "mediumslateblue", 0x7B68EE },
                    { "mediumspringgreen", 0x00FA9A },
                    { "mediumturquoise", 0x48D1CC },
                    { "mediumvioletred", 0xC71585 },
                    { "midnightblue", 0x191970 },
                    { "mintcream", 0xF5FFFA },
                    { "mistyrose", 0xFFE4E1 },
                    { "moccasin", 0xFFE4B5 },
                    { "navajowhite", 0xFFDEAD },
                    { "navy", 0x000080 },
                    { "oldlace", 0xFDF5E6 },
                    { "olive", 0x808000 },
                    { "olivedrab", 0x6B8E23 },
                    { "orange", 0xFFA500 },
                    { "orangered", 0xFF4500 },
                    { "orchid", 0xDA70D6 },
                    { "palegoldenrod", 0xEEE8AA },
                    { "palegreen", 0x98FB98 },
                    { "paleturquoise", 0xAFEEEE },
                    { "palevioletred", 0xDB7093 },
                    { "papayawhip", 0xFFEFD5 },
                    { "peachpuff", 0xFFDAB9 },
                    { "peru", 0xCD853F },
                    { "pink", 0xFFC0CB },
                    { "plum", 0xDDA0DD },
                    { "powderblue", 0xB0E0E6 },
                    { "purple", 0x800080 },
                    { "red", 0xFF0000 },
                    { "rosybrown", 0xBC8F8F },
                    { "royalblue", 0x4169E1 },
                    { "saddlebrown", 0x8B4513 },
                    { "salmon", 0xFA8072 },
                    { "sandybrown", 0xF4A460 },
                    { "seagreen", 0x2E8B57 },
                    { "seashell", 0xFFF5EE },
                    { "sienna", 0xA0522D },
                    { "silver", 0xC0C0C0 },
                    { "skyblue", 0x87CEEB },
                    { "slateblue", 0x6A5ACD },
                    { "slategray", 0x708090 },
                    { "slategrey", 0x708090 },
                    { "snow", 0xFFFAFA },
                    { "springgreen", 0x00FF7F },
                    { "steelblue", 0x4682B4 },
                    { "tan", 0xD2B48C },
                    { "teal", 0x008080 },
                    { "thistle", 0xD8BFD8 },
                    { "tomato", 0xFF6347 },
                    { "turquoise", 0x40E0D0 },
                    { "violet", 0xEE82EE },
                    { "wheat", 0xF5DEB3 },
                    { "white", 0xFFFFFF },
                    { "whitesmoke", 0xF5F5F5 },
                    { "yellow", 0xFFFF00 },
                    { "yellowgreen", 0x9ACD32 }
                };
            }
        }

        /// <summary>
        /// Splits on spaces and commas and parses each piece with float.Parse. Empty pieces are not
        /// removed, so adjacent separators such as ", " or a trailing space yield an empty string,
        /// and float.Parse throws on it. Returns null only for null input.
        /// </summary>
        public static float[] ParseArrayOfFloats(string _str)
        {
            if (_str == null)
            {
                return null;
            }
            string[] strVals = _str.Split(new char[] { ' ', ',' });
            float[] resultArr = new float[strVals.Length];
            for (int i = 0; i < strVals.Length; i++)
            {
                resultArr[i] = float.Parse(strVals[i]);
            }
            return resultArr;
        }

        /// <summary>
        /// Splits on _splitAndDel, dropping those characters. Each piece is then split again before
        /// every character in _splitAndNoDel, which stays at the start of the following piece.
        /// _splitOptions apply at both levels. Returns null when no strings survive.
        /// </summary>
        public static string[] SplitComplex(string _str, char[] _splitAndDel, char[] _splitAndNoDel, StringSplitOptions _splitOptions)
        {
            if (_str == null)
            {
                return null;
            }

            // The first-level split uses the standard String.Split, so TrimEntries and
            // RemoveEmptyEntries act here as usual.
            string[] splitNoDel = _str.Split(_splitAndDel, _splitOptions);

            List<string> resultStrings = new List<string>();

            for (int ix = 0; ix < splitNoDel.Length; ix++)
            {
                string curstr = splitNoDel[ix];
                int noDelIndex = -1;
                // Searches from the second character, so a kept delimiter at the front of curstr
                // does not split off an empty piece and then match again forever. For
                // "M10,20L30,40" with ',' removed and 'M','L' kept, the result is
                // "M10","20","L30","40".
                while ((curstr.Length > 0) && ((noDelIndex = curstr.Substring(1).IndexOfAny(_splitAndNoDel)) != -1))
                {
                    // Shifts the index from the substring back to curstr, so crunch ends just
                    // before the kept delimiter.
                    noDelIndex++;
                    string crunch = curstr.Substring(0, noDelIndex);
                    // Trimming happens after the split point was found in the untrimmed text. Only
                    // the emitted piece is trimmed, and the remainder keeps its spacing.
                    if ((_splitOptions & StringSplitOptions.TrimEntries) == StringSplitOptions.TrimEntries)
                    {
                        crunch = crunch.Trim();
                    }
                    if ((crunch.Length > 0) || ((_splitOptions & StringSplitOptions.RemoveEmptyEntries) != StringSplitOptions.RemoveEmptyEntries))
                    {
                        resultStrings.Add(crunch);
                    }
                    // continue purifying the string

                    curstr = curstr.Substring(noDelIndex);
                }
                // The tail left after the last kept delimiter follows the same trim and
                // empty-entry rules as the other pieces.
                if ((_splitOptions & StringSplitOptions.TrimEntries) == StringSplitOptions.TrimEntries)
                {
                    curstr = curstr.Trim();
                }
                if ((curstr.Length > 0) || ((_splitOptions & StringSplitOptions.RemoveEmptyEntries) != StringSplitOptions.RemoveEmptyEntries))
                {
                    resultStrings.Add(curstr);
                }
            }

            if (resultStrings.Count > 0)
            {
                string[] ret = new string[resultStrings.Count];
                for (int ix = 0; ix < resultStrings.Count; ix++)
                {
                    ret[ix] = resultStrings[ix];
                }

                return ret;
            }

            return null;
        }

        /// <summary>
        /// Expects a leading '#' and packs the result as 0xRRGGBBAA. 3- and 4-digit forms double
        /// each nibble, and 6-digit forms get alpha 0xFF. Other lengths print a message and return
        /// 0xffffffff. There is no catch, so non-hex characters or more than 8 digits make
        /// uint.Parse throw to the caller.
        /// </summary>
        public static uint ParseHexColour(string _str)
        {
            uint colour = 0xffffffff;
            if (_str == null)
            {
                return colour;
            }
            // Drops the first character, assumed to be the '#' that ParseColour checked for. An
            // empty string makes Substring throw.
            string hexpart = _str.Substring(1);
            uint hexValue = uint.Parse(hexpart, System.Globalization.NumberStyles.HexNumber);
            // Each nibble times 0x11 becomes a doubled byte, which is shifted to its channel. For
            // "#abc": 0xA00*0x11 = 0xAA00, shifted 16 gives 0xAA000000; 0xB0*0x11 = 0xBB0, shifted
            // 12 gives 0xBB0000; 0xC*0x11 = 0xCC, shifted 8 gives 0xCC00. The result is
            // 0xAABBCCFF.
            if (hexpart.Length == 3)
            {
                // convert as a format #f00 - 0xff0000ff
                colour = ((hexValue & 0xF00) * 0x11) << (16) | ((hexValue & 0xF0) * 0x11) << 12 | ((hexValue & 0xF) * 0x11) << 8 | 0xFF;
            }
            else if (hexpart.Length == 4)
            {
                // convert as a format #f00a - 0xff0000aa
                colour = ((hexValue & 0xF000) * 0x11) << (12) | ((hexValue & 0xF00) * 0x11) << 8 | ((hexValue & 0xF0) * 0x11) << 4 | ((hexValue & 0xF) * 0x11);
            }
            else if (hexpart.Length == 6)
            {
                // convert as a format #ff0000 - 0xff0000ff
                colour = hexValue << 8 | 0xFF;
            }
            else if (hexpart.Length == 8)
            {
                // convert as a format #ff0000aa - 0xff0000aa
                colour = hexValue;
            }
            else
            {
                // error
                StudioConsole.WriteLine("SVG colour value {0} malformed", _str);
            }
            // For example, "#336699" gives 0x336699FF, and "#336699aa" is used as written.
            return colour;
        }

        /// <summary>
        /// Parses rgb(r, g, b) into 0xRRGGBBFF. Each channel is an integer or a percentage, clamped
        /// to 255. Any parse exception is caught, a message is printed, and the fallback 0xffffffff
        /// is returned. Text without exactly three comma-separated values also returns the
        /// fallback.
        /// </summary>
        public static uint ParseRGBColour(string _str)
        {
            uint colour = 0xffffffff;
            if (_str == null)
            {
                return colour;
            }
            try
            {
                char[] charsToStrip = new char[2] { '(', ')' };
                // Splitting "rgb(255, 0, 0)" on the parentheses gives "rgb", "255, 0, 0" and an
                // empty tail, so the channel list is the second piece.
                string[] rgbPart = _str.Split(charsToStrip, StringSplitOptions.TrimEntries);
                if (rgbPart.Length > 1)
                {
                    string[] numbersPart = rgbPart[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (numbersPart.Length == 3)
                    {
                        uint[] numValues = new uint[3];
                        for (int i = 0; i < 3; i++)
                        {
                            if (numbersPart[i].EndsWith('%'))
                            {
                                // A percentage is scaled to 0–255 and truncated: "50%" gives 0.5 ×
                                // 255 = 127.5, which becomes 127.
                                float percNum = float.Parse(numbersPart[i].Substring(0, numbersPart[i].Length - 1)) * 0.01f;
                                numValues[i] = (uint)(percNum * 255);
                            }
                            else
                            {
                                numValues[i] = uint.Parse(numbersPart[i]);
                            }
                            // Values above 255, such as "300", are clamped. A negative integer
                            // fails uint.Parse and ends up in the catch.
                            if (numValues[i] > 255)
                            {
                                numValues[i] = 255;
                            }
                        }
                        // For example, 255, 128, 0 packs to 0xFF8000FF.
                        colour = numValues[0] << (24) | numValues[1] << 16 | numValues[2] << 8 | 0xFF;
                    }
                }
            }
            catch
            {
                StudioConsole.WriteLine("Malformed SVG RGB colour value {0}", _str);
            }
            return colour;
        }

        /// <summary>
        /// Same parsing as ParseRGBColour, with exactly four values. The fourth value goes into the
        /// low byte as alpha.
        /// </summary>
        public static uint ParseRGBAColour(string _str)
        {
            uint colour = 0xffffffff;
            if (_str == null)
            {
                return colour;
            }
            try
            {
                char[] charsToStrip = new char[2] { '(', ')' };
                string[] rgbPart = _str.Split(charsToStrip, StringSplitOptions.TrimEntries);
                if (rgbPart.Length > 1)
                {
                    string[] numbersPart = rgbPart[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (numbersPart.Length == 4)
                    {
                        uint[] numValues = new uint[4];
                        for (int i = 0; i < 4; i++)
                        {
                            if (numbersPart[i].EndsWith('%'))
                            {
                                float percNum = float.Parse(numbersPart[i].Substring(0, numbersPart[i].Length - 1)) * 0.01f;
                                numValues[i] = (uint)(percNum * 255);
                            }
                            else
                            {
                                // Alpha takes the same integer-or-percentage path on the 0–255
                                // scale. Fractional text such as "0.5" fails uint.Parse and ends
                                // up in the catch with the 0xffffffff fallback.
                                numValues[i] = uint.Parse(numbersPart[i]);
                            }
                            if (numValues[i] > 255)
                            {
                                numValues[i] = 255;
                            }
                        }
                        // For example, rgba(255, 0, 0, 128) packs to 0xFF000080.
                        colour = numValues[0] << (24) | numValues[1] << 16 | numValues[2] << 8 | numValues[3];
                    }
                }
            }
            catch
            {
                StudioConsole.WriteLine("Malformed SVG RGBA colour value {0}", _str);
            }
            return colour;
        }

        public static uint ParseHSLColour(string _str)
        {
            uint colour = 0xffffffff;
            return colour;
        }

        public static uint ParseHSLAColour(string _str)
        {
            uint colour = 0xffffffff;
            return colour;
        }

        /// <summary>
        /// Looks up a named colour and appends full alpha. Names not in the table return
        /// 0xffffffff.
        /// </summary>
        public static uint ParseColourKeyword(string _str)
        {
            uint colour = 0xffffffff;
            if (_str == null)
            {
                return colour;
            }
            if (SVG_colour_table == null)
            {
                SetupSVGColourTable();
            }
            // The table keys are lowercase and the dictionary uses the default comparer, so the
            // input is lowercased to make the lookup case-insensitive.
            string colstr = _str.ToLower();
            if (SVG_colour_table.TryGetValue(colstr, out uint value))
            {
                // Shifts the 24-bit value into the top three bytes and adds alpha 0xFF: "Red"
                // becomes "red", whose value becomes 0xFF0000FF.
                colour = (value) << 8 | 0xff;
            }
            return colour;
        }

        /// <summary>
        /// Entry point for any SVG colour string. Null, empty or all-whitespace input returns
        /// 0xffffffff without logging.
        /// </summary>
        public static uint ParseColour(string _str)
        {
            uint colour = 0xffffffff;
            if (_str == null)
            {
                return colour;
            }
            string str = _str.Trim();
            if (str.Length <= 0)
            {
                return colour;
            }

            // The prefix tests are case-sensitive. Text such as "RGB(1,2,3)" falls through to the
            // keyword lookup, finds no name and returns 0xffffffff.
            if (str[0] == '#')
            {
                colour = ParseHexColour(str);
            }
            else if ((str.Length >= 5) && str.Substring(0, 5) == "rgba(")
            {
                colour = ParseRGBAColour(str);
            }
            else if ((str.Length >= 4) && str.Substring(0, 4) == "rgb(")
            {
                colour = ParseRGBColour(str);
            }
            else if ((str.Length >= 5) && str.Substring(0, 5) == "hsla(")
            {
                colour = ParseHSLAColour(str);
            }
            else if ((str.Length >= 4) && str.Substring(0, 4) == "hsl(")
            {
                colour = ParseHSLColour(str);
            }
            else
            {
                colour = ParseColourKeyword(str);
            }
            return colour;
        }

        /// <summary>
        /// Returns the reciprocal of the larger length of the matrix's first two rows, using only
        /// their X, Y and Z components. For example, a uniform scale of 2 gives row lengths of 2
        /// and a result of 0.5.
        /// </summary>
        public static float CalculatePrecisionScale(Matrix4 _mat)
        {
            float[] row0 = {_mat.Row0.X, _mat.Row0.Y, _mat.Row0.Z};
            float[] row1 = {_mat.Row1.X, _mat.Row1.Y, _mat.Row1.Z};

            // Squared lengths are compared first, so only one square root is taken.
            float row0LengthSq = ((row0[0] * row0[0]) + (row0[1] * row0[1]) + (row0[2] * row0[2]));
            float row1LengthSq = ((row1[0] * row1[0]) + (row1[1] * row1[1]) + (row1[2] * row1[2]));

            float maxLengthSq = row0LengthSq > row1LengthSq ? row0LengthSq : row1LengthSq;

            if (maxLengthSq > 0.0f)
            {
                float prescale = (float)Math.Sqrt(maxLengthSq);
                return 1.0f / prescale;
            }
            else
            {
                // A matrix whose first two rows are both zero would divide by zero, so 1 is
                // returned instead.
                return 1.0f;
            }
        }
    }
}
