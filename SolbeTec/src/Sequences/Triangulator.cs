/*
 * Triangulates a simple polygon by ear clipping and returns the triangles as triples of indices
 * into the input contour. Process orders the corners so the signed shoelace area is positive and
 * strips out-and-back spikes with PruneZeroAreaSegments. It then keeps asking Snip whether a
 * corner and its two neighbours form an empty convex triangle, and removes that corner when they
 * do. For contours of more than 16 points, a PointGrid bucket index over all contour points lets
 * Snip test only nearby points, so Process must remove each discarded corner from the grid or it
 * keeps blocking later ears. The static Area helpers also work on their own for Point or Vector2
 * lists.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
    /// <summary>
    /// Holds no state between calls, since every working structure is created inside Process.
    /// </summary>
    public class Triangulator : ITriangulator
    {
        /// <summary>
        /// Uniform bucket grid over a point set's bounding box, stored row-major with cell index
        /// cellY * gridWidth + cellX. Each cell holds the indices of the points inside it; entries
        /// can be removed later, but none are added after CreateFromPointList.
        /// </summary>
        public class PointGrid
        {
            public int gridWidth;

            public int gridHeight;

            /// <summary>
            /// minX through maxY map a position to a cell; maxX and maxY are stretched past the
            /// largest coordinate, see CreateFromPointList.
            /// </summary>
            public float minX;

            public float maxX;

            public float minY;

            public float maxY;

            /// <summary>
            /// Reciprocal cell size in cells per unit length, so a coordinate maps to a cell with
            /// one subtraction, one multiplication and a truncation.
            /// </summary>
            public float cellRcpWidth;

            public float cellRcpHeight;

            /// <summary>
            /// Scratch buffer reused by GetPointsInRectangle; it only grows, so it may be longer
            /// than the number of valid results.
            /// </summary>
            public int[] tempResults;

            /// <summary>
            /// Per-cell arrays of point indices; after removals only the first gridCellEntries[i]
            /// entries of grid[i] are live.
            /// </summary>
            public int[][] grid;

            /// <summary>
            /// Live entry count of each cell, decremented by RemovePoint without shrinking the
            /// cell's array.
            /// </summary>
            public int[] gridCellEntries;

            /// <summary>
            /// Rebuilds the grid from scratch and replaces any previous contents; the stored
            /// indices are positions in _points.
            /// </summary>
            public void CreateFromPointList(List<Point> _points)
            {
                // Empty input leaves every field zeroed or null, so the grid must not be queried
                // afterwards.
                if (_points.Count == 0)
                {
                    gridWidth = 0;
                    gridHeight = 0;
                    minX = 0f;
                    maxX = 0f;
                    minY = 0f;
                    maxY = 0f;
                    cellRcpWidth = 0f;
                    cellRcpHeight = 0f;
                    tempResults = null;
                    grid = null;
                    gridCellEntries = null;
                }
                else
                {
                    // The bounding box is seeded with the first point, so it needs no sentinel
                    // values.
                    minX = (maxX = _points[0].x);
                    minY = (maxY = _points[0].y);
                    for (int i = 1; i < _points.Count; i++)
                    {
                        if (minX > _points[i].x)
                        {
                            minX = _points[i].x;
                        }
                        if (maxX < _points[i].x)
                        {
                            maxX = _points[i].x;
                        }
                        if (minY > _points[i].y)
                        {
                            minY = _points[i].y;
                        }
                        if (maxY < _points[i].y)
                        {
                            maxY = _points[i].y;
                        }
                    }
                    // Stretching each extent by 1% keeps the largest coordinate strictly inside
                    // the last cell. With minX 0 and maxX 10, maxX becomes 10.1, and with 4
                    // columns x = 10 maps to 10 * 4 / 10.1 ≈ 3.96, which is cell 3 rather than an
                    // out-of-range cell 4.
                    maxX = (maxX - minX) * 1.01f + minX;
                    maxY = (maxY - minY) * 1.01f + minY;
                    // Aims for roughly one point per cell: the side is the truncated square root
                    // of the count, clamped to 1..16, so 100 points give 10 by 10 and 400 points
                    // give 16 by 16 instead of 20 by 20.
                    int cellsPerSide = (int)Math.Sqrt(_points.Count);
                    if (cellsPerSide == 0)
                    {
                        cellsPerSide = 1;
                    }
                    if (cellsPerSide > 16)
                    {
                        cellsPerSide = 16;
                    }
                    gridWidth = cellsPerSide;
                    gridHeight = cellsPerSide;
                    // cellRcpWidth equals gridWidth / extent; an extent of 10.1 with 4 columns
                    // gives about 0.396 cells per unit.
                    cellRcpWidth = 1f / ((maxX - minX) / gridWidth);
                    cellRcpHeight = 1f / ((maxY - minY) / gridHeight);
                    grid = new int[gridWidth * gridHeight][];
                    gridCellEntries = new int[gridWidth * gridHeight];
                    // Points are gathered into growable per-cell lists first and copied into fixed
                    // arrays once each cell's size is known.
                    List<List<int>> cellPoints = new List<List<int>>(gridWidth * gridHeight);
                    for (int i = 0; i < gridWidth * gridHeight; i++)
                    {
                        cellPoints.Add(new List<int>());
                    }
                    for (int i = 0; i < _points.Count; i++)
                    {
                        float pointX = _points[i].x;
                        float pointY = _points[i].y;
                        // Truncation acts as floor here because every point is at or above minX
                        // and minY.
                        int cellX = (int)((pointX - minX) * cellRcpWidth);
                        int cellIndex = (int)((pointY - minY) * cellRcpHeight) * gridWidth + cellX;
                        cellPoints[cellIndex].Add(i);
                    }
                    for (int i = 0; i < gridWidth * gridHeight; i++)
                    {
                        gridCellEntries[i] = cellPoints[i].Count;
                        grid[i] = new int[gridCellEntries[i]];
                        cellPoints[i].CopyTo(grid[i]);
                    }
                }
            }

            /// <summary>
            /// Returns the indices of all points in the cells the rectangle overlaps, which can
            /// include points outside the rectangle, so callers must filter by exact position. The
            /// result is the shared tempResults buffer, valid only up to _numResults and only until
            /// the next call. The rectangle must lie within the grid bounds, because cell
            /// coordinates are not clamped.
            /// </summary>
            public int[] GetPointsInRectangle(float _rectMinX, float _rectMaxX, float _rectMinY, float _rectMaxY, ref int _numResults)
            {
                int firstCellX = (int)((_rectMinX - minX) * cellRcpWidth);
                int lastCellX = (int)((_rectMaxX - minX) * cellRcpWidth);
                int firstCellY = (int)((_rectMinY - minY) * cellRcpHeight);
                int lastCellY = (int)((_rectMaxY - minY) * cellRcpHeight);
                // The first pass only counts, so the buffer can be sized before anything is
                // copied.
                int resultCount = 0;
                int rowStart = firstCellY * gridWidth;
                for (int i = firstCellY; i <= lastCellY; i++)
                {
                    for (int j = firstCellX; j <= lastCellX; j++)
                    {
                        resultCount += gridCellEntries[rowStart + j];
                    }
                    rowStart += gridWidth;
                }
                if (tempResults == null || tempResults.Length < resultCount)
                {
                    tempResults = new int[resultCount];
                }
                // The second pass copies each non-empty cell's live entries in row-major order.
                resultCount = 0;
                rowStart = firstCellY * gridWidth;
                for (int i = firstCellY; i <= lastCellY; i++)
                {
                    for (int j = firstCellX; j <= lastCellX; j++)
                    {
                        int cellIndex = rowStart + j;
                        int cellEntryCount = gridCellEntries[cellIndex];
                        if (cellEntryCount > 0)
                        {
                            Array.Copy(grid[cellIndex], 0, tempResults, resultCount, cellEntryCount);
                            resultCount += cellEntryCount;
                        }
                    }
                    rowStart += gridWidth;
                }
                _numResults = resultCount;
                return tempResults;
            }

            /// <summary>
            /// Removes a point index from the cell its position maps to by moving the cell's last
            /// live entry into its slot, which changes the order of entries in that cell. The
            /// position must be the one the point had when the grid was built, or the wrong cell is
            /// searched; an index that is not found is ignored.
            /// </summary>
            public void RemovePoint(int _index, float _posX, float _posY)
            {
                int cellX = (int)((_posX - minX) * cellRcpWidth);
                int cellIndex = (int)((_posY - minY) * cellRcpHeight) * gridWidth + cellX;
                int entryCount = gridCellEntries[cellIndex];
                for (int i = 0; i < entryCount; i++)
                {
                    if (grid[cellIndex][i] == _index)
                    {
                        grid[cellIndex][i] = grid[cellIndex][entryCount - 1];
                        gridCellEntries[cellIndex]--;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Minimum doubled signed area for Snip to accept a corner as an ear; reflex, collinear or
        /// nearly collinear corners fall at or below it.
        /// </summary>
        private const float EPSILON = 1E-10f;

        /// <summary>
        /// Fills _result with triples of contour indices, each ordered prev, ear, next with
        /// positive area. The last contour point is left out of the corner list, so n + 1 points
        /// give n corners. Returns false for fewer than three corners. When clipping stalls, it
        /// stops and returns whether exactly three corners remain, and in that case those three are
        /// not added to _result.
        /// </summary>
        public bool Process(List<Point> _contour, bool _fudgetriangulation, out List<int> _result)
        {
            _result = new List<int>();
            int cornerCount = _contour.Count - 1;
            if (cornerCount < 3)
            {
                return false;
            }
            // The grid covers every contour point, including the one left out of the corner list,
            // and is built only for contours of more than 16 points; smaller contours are checked
            // by scanning the remaining corners.
            PointGrid pointGrid = null;
            if (_contour.Count > 16)
            {
                pointGrid = new PointGrid();
                pointGrid.CreateFromPointList(_contour);
            }
            int[] corners = new int[cornerCount];
            int earCorner;
            // Corners are ordered so the polygon's signed area is positive, and an area of zero or
            // less reverses them. Snip's convexity test depends on this, because with the other
            // winding every convex corner would give a negative cross product and be rejected.
            if (Area(_contour) > 0f)
            {
                for (int i = 0; i < cornerCount; i++)
                {
                    corners[i] = i;
                }
            }
            else
            {
                for (int i = 0; i < cornerCount; i++)
                {
                    corners[i] = cornerCount - 1 - i;
                }
            }
            int remainingCount = cornerCount;
            // For example, corners [0,1,2,3,4] with points 1 and 3 at the same position become
            // [3,4,0].
            int[] prunedCorners = PruneZeroAreaSegments(_contour, corners, remainingCount);
            if (prunedCorners.Length != remainingCount)
            {
                if (pointGrid != null)
                {
                    // Pruned corners leave the grid so they do not block later ears.
                    foreach (int corner in corners)
                    {
                        if (Array.IndexOf(prunedCorners, corner) < 0)
                        {
                            pointGrid.RemovePoint(corner, _contour[corner].x, _contour[corner].y);
                        }
                    }
                }
                remainingCount = prunedCorners.Length;
                corners = prunedCorners;
            }
            // The loop gives up after 2 * remainingCount ear tests in a row fail, about two full
            // passes without progress; the budget resets after every successful clip.
            int failuresLeft = 2 * remainingCount;
            earCorner = remainingCount - 1;
            while (remainingCount > 2)
            {
                if (0 >= failuresLeft--)
                {
                    return remainingCount == 3;
                }
                // The candidate moves back one position per iteration: the old ear becomes the
                // next corner, and earCorner and prevCorner step down, wrapping to remainingCount
                // - 1. The wrap to 0 is needed once removals have shrunk the count below the
                // stored index.
                int nextCorner = earCorner;
                if (remainingCount <= nextCorner)
                {
                    nextCorner = 0;
                }
                earCorner = nextCorner - 1;
                if (0 > earCorner)
                {
                    earCorner = remainingCount - 1;
                }
                int prevCorner = earCorner - 1;
                if (0 > prevCorner)
                {
                    prevCorner = remainingCount - 1;
                }
                if (Snip(_contour, prevCorner, earCorner, nextCorner, remainingCount, corners, pointGrid))
                {
                    // Snip has just confirmed that prev, ear, next in this order has positive
                    // area.
                    int prevPoint = corners[prevCorner];
                    int earPoint = corners[earCorner];
                    int nextPoint = corners[nextCorner];
                    _result.Add(prevPoint);
                    _result.Add(earPoint);
                    _result.Add(nextPoint);
                    if (pointGrid != null)
                    {
                        int clippedPoint = corners[earCorner];
                        pointGrid.RemovePoint(clippedPoint, _contour[clippedPoint].x, _contour[clippedPoint].y);
                    }
                    // Removing the ear shifts the later corners down one slot, so earCorner now
                    // indexes the corner that followed the ear.
                    int writeIndex = earCorner;
                    for (int i = earCorner + 1; i < remainingCount; i++)
                    {
                        corners[writeIndex] = corners[i];
                        writeIndex++;
                    }
                    remainingCount--;
                    if (remainingCount > 2)
                    {
                        earCorner %= remainingCount;
                        prevCorner = (earCorner + (remainingCount - 1)) % remainingCount;
                        nextCorner = (earCorner + 1) % remainingCount;
                        // If the new corner's two neighbours share a position after the clip, the
                        // new corner is the tip of an out-and-back spike. The tip and the
                        // duplicate neighbour after it are then dropped without emitting a
                        // triangle, as PruneZeroAreaSegments does.
                        if (_contour[corners[prevCorner]].x == _contour[corners[nextCorner]].x && _contour[corners[prevCorner]].y == _contour[corners[nextCorner]].y)
                        {
                            if (pointGrid != null)
                            {
                                int tipPoint = corners[earCorner];
                                int duplicatePoint = corners[nextCorner];
                                pointGrid.RemovePoint(tipPoint, _contour[tipPoint].x, _contour[tipPoint].y);
                                pointGrid.RemovePoint(duplicatePoint, _contour[duplicatePoint].x, _contour[duplicatePoint].y);
                            }
                            // When the duplicate is at index 0, slot 0 is removed by shifting
                            // entries 1..earCorner down, and shrinking the count by two also cuts
                            // off the tip left at the end.
                            if (nextCorner == 0)
                            {
                                for (int i = 0; i < earCorner; i++)
                                {
                                    corners[i] = corners[i + 1];
                                }
                                // This leaves earCorner equal to the new count; the parity step
                                // below or the wrap at the top of the loop brings it back into
                                // range.
                                earCorner--;
                                nextCorner--;
                                remainingCount -= 2;
                            }
                            else
                            {
                                // When the tip and the duplicate are the last two entries,
                                // shrinking the count removes them; otherwise the entries after
                                // them shift down two slots.
                                if (earCorner == remainingCount - 2)
                                {
                                    remainingCount -= 2;
                                }
                                else
                                {
                                    int shiftEnd = remainingCount - 2;
                                    for (int i = earCorner; i < shiftEnd; i++)
                                    {
                                        corners[i] = corners[i + 2];
                                    }
                                    remainingCount -= 2;
                                }
                                earCorner %= remainingCount;
                                prevCorner = (earCorner + (remainingCount - 1)) % remainingCount;
                                nextCorner = (earCorner + 1) % remainingCount;
                            }
                        }
                    }
                    // Ordinarily, with an even number of corners left, the next ear tested is the
                    // corner that followed the clipped one. With an odd number, the top of the
                    // loop steps back first, so the corner that preceded it is tested.
                    if ((remainingCount & 1) == 0 && remainingCount > 1)
                    {
                        earCorner = (earCorner + 1) % remainingCount;
                    }
                    failuresLeft = 2 * remainingCount;
                }
            }
            return true;
        }

        /// <summary>
        /// Signed polygon area, positive for counterclockwise vertices in a y-up frame.
        /// </summary>
        public static float Area(IList<Point> contour)
        {
            return AreaX2(contour) * 0.5f;
        }

        /// <summary>
        /// Twice the signed area by the shoelace formula, pairing each point with its predecessor
        /// and starting from the last point so the polygon is closed. For (0,0),(1,0),(1,1),(0,1)
        /// the terms are 0, 0, 1, 1, giving 2, an area of 1. A closing point equal to the first
        /// adds zero, and fewer than three points give zero.
        /// </summary>
        public static float AreaX2(IList<Point> contour)
        {
            int count = contour.Count;
            float doubledArea = 0f;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                doubledArea += contour[index].x * contour[i].y - contour[i].x * contour[index].y;
            }
            return doubledArea;
        }

        /// <summary>
        /// Same sum, accumulated in double from the float inputs, which limits rounding in the
        /// products and the running total for large or far-from-origin coordinates.
        /// </summary>
        public static double AreaX2_highprecision(IList<Point> contour)
        {
            int count = contour.Count;
            double doubledArea = 0.0;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                doubledArea += (double)contour[index].x * (double)contour[i].y - (double)contour[i].x * (double)contour[index].y;
            }
            return doubledArea;
        }

        /// <summary>
        /// The Vector2 overloads repeat the Point computations using the X and Y properties.
        /// </summary>
        public static float Area(IList<Vector2> contour)
        {
            return AreaX2(contour) * 0.5f;
        }

        public static float AreaX2(IList<Vector2> contour)
        {
            int count = contour.Count;
            float doubledArea = 0f;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                doubledArea += contour[index].X * contour[i].Y - contour[i].X * contour[index].Y;
            }
            return doubledArea;
        }

        public static double AreaX2_highprecision(IList<Vector2> contour)
        {
            int count = contour.Count;
            double doubledArea = 0.0;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                doubledArea += (double)contour[index].X * (double)contour[i].Y - (double)contour[i].X * (double)contour[index].Y;
            }
            return doubledArea;
        }

        /// <summary>
        /// True when P lies inside or on an edge of triangle ABC in counterclockwise, positive-area
        /// order: each cross product is non-negative when P is left of, or on, that directed edge.
        /// Because edge points count as inside, a corner lying on the candidate triangle's side
        /// blocks the ear.
        /// </summary>
        private bool InsideTriangle(float Ax, float Ay, float Bx, float By, float Cx, float Cy, float Px, float Py)
        {
            float bcX = Cx - Bx;
            float bcY = Cy - By;
            float caX = Ax - Cx;
            float caY = Ay - Cy;
            float abX = Bx - Ax;
            float abY = By - Ay;
            float apX = Px - Ax;
            float apY = Py - Ay;
            float bpX = Px - Bx;
            float bpY = Py - By;
            float cpX = Px - Cx;
            float cpY = Py - Cy;
            float crossBC = bcX * bpY - bcY * bpX;
            float crossAB = abX * apY - abY * apX;
            float crossCA = caX * cpY - caY * cpX;
            return crossBC >= 0f && crossCA >= 0f && crossAB >= 0f;
        }

        /// <summary>
        /// Decides whether the corner at position v, between positions u and w, can be clipped: the
        /// triangle needs a doubled area above EPSILON and no other point inside or on it. Points
        /// at exactly the position of one of the three vertices are ignored, so duplicate points do
        /// not block an ear. u, v, w and n index V, and V's values index contour.
        /// </summary>
        private bool Snip(IList<Point> contour, int u, int v, int w, int n, int[] V, PointGrid grid)
        {
            int cornerIndex = 0;
            float prevX = contour[V[u]].x;
            float prevY = contour[V[u]].y;
            float earX = contour[V[v]].x;
            float earY = contour[V[v]].y;
            float nextX = contour[V[w]].x;
            float nextY = contour[V[w]].y;
            // Doubled signed area of (prev, ear, next); a reflex or nearly straight corner gives a
            // value at or below EPSILON.
            if (EPSILON > (earX - prevX) * (nextY - prevY) - (earY - prevY) * (nextX - prevX))
            {
                return false;
            }
            float pointX;
            float pointY;
            // With a grid, only points in cells overlapping the triangle's bounding box are
            // tested, skipped by point index rather than by corner position. Without a grid, every
            // corner among the first n positions of V is tested.
            if (grid != null)
            {
                float boxMinX = Math.Min(Math.Min(prevX, earX), nextX);
                float boxMaxX = Math.Max(Math.Max(prevX, earX), nextX);
                float boxMinY = Math.Min(Math.Min(prevY, earY), nextY);
                float boxMaxY = Math.Max(Math.Max(prevY, earY), nextY);
                int numResults = 0;
                int[] pointsInRectangle = grid.GetPointsInRectangle(boxMinX, boxMaxX, boxMinY, boxMaxY, ref numResults);
                int prevPoint = V[u];
                int earPoint = V[v];
                int nextPoint = V[w];
                for (int i = 0; i < numResults; i++)
                {
                    int candidate = pointsInRectangle[i];
                    if (candidate != prevPoint && candidate != earPoint && candidate != nextPoint)
                    {
                        pointX = contour[candidate].x;
                        pointY = contour[candidate].y;
                        if ((pointX != prevX || pointY != prevY) && (pointX != earX || pointY != earY) && (pointX != nextX || pointY != nextY) && InsideTriangle(prevX, prevY, earX, earY, nextX, nextY, pointX, pointY))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                for (cornerIndex = 0; cornerIndex < n; cornerIndex++)
                {
                    if (cornerIndex != u && cornerIndex != v && cornerIndex != w)
                    {
                        pointX = contour[V[cornerIndex]].x;
                        pointY = contour[V[cornerIndex]].y;
                        if ((pointX != prevX || pointY != prevY) && (pointX != earX || pointY != earY) && (pointX != nextX || pointY != nextY) && InsideTriangle(prevX, prevY, earX, earY, nextX, nextY, pointX, pointY))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Repeatedly removes out-and-back spikes: when a corner and the corner two ahead share a
        /// position, that corner and the tip between them are dropped. The survivors go into a new
        /// array starting at the corner two ahead. The scan then restarts until a full pass finds
        /// nothing or two or fewer corners remain. V itself is not modified, and when nothing is
        /// found the same array is returned.
        /// </summary>
        private static int[] PruneZeroAreaSegments(IList<Point> _contour, int[] V, int nv)
        {
            bool noSpikeFound = false;
            int[] corners = V;
            while (!noSpikeFound)
            {
                noSpikeFound = true;
                if (nv > 2)
                {
                    for (int i = 0; i < nv && nv > 2; i++)
                    {
                        int twoAhead = (i + 2) % nv;
                        if (_contour[corners[i]].x == _contour[corners[twoAhead]].x && _contour[corners[i]].y == _contour[corners[twoAhead]].y)
                        {
                            int writeIndex = 0;
                            int readIndex = twoAhead;
                            int[] prunedCorners = new int[nv - 2];
                            for (int j = 0; j < nv - 2; j++)
                            {
                                prunedCorners[writeIndex] = corners[readIndex];
                                writeIndex++;
                                readIndex = (readIndex + 1) % nv;
                            }
                            corners = prunedCorners;
                            nv -= 2;
                            noSpikeFound = false;
                            break;
                        }
                    }
                }
            }
            return corners;
        }

        /// <summary>
        /// True only for a proper crossing: each segment's endpoints must lie strictly on opposite
        /// sides of the other segment's line, so touching endpoints, collinear overlap and
        /// zero-length segments all give false.
        /// </summary>
        private static bool LinesIntersect(Point _start1, Point _end1, Point _start2, Point _end2)
        {
            float toPointX = _start2.x - _start1.x;
            float toPointY = _start2.y - _start1.y;
            float lineX = _end1.x - _start1.x;
            float lineY = _end1.y - _start1.y;
            float start2Side = toPointX * lineY - toPointY * lineX;
            toPointX = _end2.x - _start1.x;
            toPointY = _end2.y - _start1.y;
            float endSide = toPointX * lineY - toPointY * lineX;
            // The product is negative only when the two cross products have opposite signs; zero
            // means an endpoint lies on the line.
            if (start2Side * endSide >= 0f)
            {
                return false;
            }
            toPointX = _start1.x - _start2.x;
            toPointY = _start1.y - _start2.y;
            lineX = _end2.x - _start2.x;
            lineY = _end2.y - _start2.y;
            float start1Side = toPointX * lineY - toPointY * lineX;
            toPointX = _end1.x - _start2.x;
            toPointY = _end1.y - _start2.y;
            endSide = toPointX * lineY - toPointY * lineX;
            if (start1Side * endSide >= 0f)
            {
                return false;
            }
            return true;
        }
    }
}
