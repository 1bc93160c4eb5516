using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
    public class Triangulator : ITriangulator
    {
        public class PointGrid
        {
            public int gridWidth;

            public int gridHeight;

            public float minX;

            public float maxX;

            public float minY;

            public float maxY;

            public float cellRcpWidth;

            public float cellRcpHeight;

            public int[] tempResults;

            public int[][] grid;

            public int[] gridCellEntries;

            public void CreateFromPointList(List<Point> _points)
            {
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
                    // Stretching the range by 1% keeps a point at the maximum inside the last
                    // cell. For x from 0 to 10 with 4 cells, maxX becomes 10.1 and x = 10 maps to
                    // (int)3.96 = 3 instead of 4.
                    maxX = (maxX - minX) * 1.01f + minX;
                    maxY = (maxY - minY) * 1.01f + minY;
                    // Cells per side are sqrt(count) clamped to 1..16. For example, 100 points
                    // give 10 x 10, and 400 or more give 16 x 16.
                    int num = (int)Math.Sqrt(_points.Count);
                    if (num == 0)
                    {
                        num = 1;
                    }
                    if (num > 16)
                    {
                        num = 16;
                    }
                    gridWidth = num;
                    gridHeight = num;
                    cellRcpWidth = 1f / ((maxX - minX) / (float)gridWidth);
                    cellRcpHeight = 1f / ((maxY - minY) / (float)gridHeight);
                    grid = new int[gridWidth * gridHeight][];
                    gridCellEntries = new int[gridWidth * gridHeight];
                    List<List<int>> list = new List<List<int>>(gridWidth * gridHeight);
                    for (int i = 0; i < gridWidth * gridHeight; i++)
                    {
                        list.Add(new List<int>());
                    }
                    for (int i = 0; i < _points.Count; i++)
                    {
                        float num4 = _points[i].x;
                        float num5 = _points[i].y;
                        int num6 = (int)((num4 - minX) * cellRcpWidth);
                        int item = (int)((num5 - minY) * cellRcpHeight) * gridWidth + num6;
                        list[item].Add(i);
                    }
                    for (int i = 0; i < gridWidth * gridHeight; i++)
                    {
                        gridCellEntries[i] = list[i].Count;
                        grid[i] = new int[gridCellEntries[i]];
                        list[i].CopyTo(grid[i]);
                    }
                }
            }

            /// <summary>
            /// No clamping is done, so the rectangle must lie within the bounds used at creation.
            /// The returned buffer is shared and overwritten by the next call, and it can be longer
            /// than _numResults. Only the first _numResults entries are valid.
            /// </summary>
            public int[] GetPointsInRectangle(float _rectMinX, float _rectMaxX, float _rectMinY, float _rectMaxY, ref int _numResults)
            {
                int num = (int)((_rectMinX - minX) * cellRcpWidth);
                int num2 = (int)((_rectMaxX - minX) * cellRcpWidth);
                int num3 = (int)((_rectMinY - minY) * cellRcpHeight);
                int num4 = (int)((_rectMaxY - minY) * cellRcpHeight);
                int num5 = 0;
                int num6 = num3 * gridWidth;
                for (int i = num3; i <= num4; i++)
                {
                    for (int j = num; j <= num2; j++)
                    {
                        num5 += gridCellEntries[num6 + j];
                    }
                    num6 += gridWidth;
                }
                // A first pass counts entries so the buffer is grown at most once per call.
                if (tempResults == null || tempResults.Length < num5)
                {
                    tempResults = new int[num5];
                }
                num5 = 0;
                num6 = num3 * gridWidth;
                for (int i = num3; i <= num4; i++)
                {
                    for (int j = num; j <= num2; j++)
                    {
                        int num7 = num6 + j;
                        int num8 = gridCellEntries[num7];
                        if (num8 > 0)
                        {
                            Array.Copy(grid[num7], 0, tempResults, num5, num8);
                            num5 += num8;
                        }
                    }
                    num6 += gridWidth;
                }
                _numResults = num5;
                return tempResults;
            }

            /// <summary>
            /// The position must be the one the point was stored under, or the wrong cell is
            /// searched. Removal swaps in the cell's last entry, so order within a cell is not
            /// kept. An index not found changes nothing.
            /// </summary>
            public void RemovePoint(int _index, float _posX, float _posY)
            {
                int num = (int)((_posX - minX) * cellRcpWidth);
                int num2 = (int)((_posY - minY) * cellRcpHeight) * gridWidth + num;
                int num3 = gridCellEntries[num2];
                for (int i = 0; i < num3; i++)
                {
                    if (grid[num2][i] == _index)
                    {
                        grid[num2][i] = grid[num2][num3 - 1];
                        gridCellEntries[num2]--;
                        break;
                    }
                }
            }
        }

        private const float EPSILON = 1E-10f;

        /// <summary>
        /// Clips ears from the contour and appends three indices into _contour per triangle, in the
        /// order previous, ear, next. The last contour entry is never indexed, so fewer than four
        /// entries gives false with an empty result. Returns false when a full pass of 2 *
        /// remaining corners finds no ear, unless exactly three corners are left.
        /// </summary>
        public bool Process(List<Point> _contour, bool _fudgetriangulation, out List<int> _result)
        {
            _result = new List<int>();
            int num = _contour.Count - 1;
            if (num < 3)
            {
                return false;
            }
            PointGrid pointGrid = null;
            // The grid is only built above 16 points, so it always has at least 4 x 4 cells here.
            if (_contour.Count > 16)
            {
                pointGrid = new PointGrid();
                pointGrid.CreateFromPointList(_contour);
            }
            int[] array = new int[num];
            int num4;
            // Working order is chosen so its signed area is positive, because Snip only accepts
            // corners with positive cross product.
            if (Area(_contour) > 0f)
            {
                for (int i = 0; i < num; i++)
                {
                    array[i] = i;
                }
            }
            else
            {
                for (int i = 0; i < num; i++)
                {
                    array[i] = num - 1 - i;
                }
            }
            int num2 = num;
            int[] array2 = PruneZeroAreaSegments(_contour, array, num2);
            if (array2.Length != num2)
            {
                if (pointGrid != null)
                {
                    // Pruned corners leave the grid so they do not block later ears.
                    foreach (int num12 in array)
                    {
                        if (Array.IndexOf(array2, num12) < 0)
                        {
                            pointGrid.RemovePoint(num12, _contour[num12].x, _contour[num12].y);
                        }
                    }
                }
                num2 = array2.Length;
                array = array2;
            }
            int num3 = 2 * num2;
            num4 = num2 - 1;
            while (num2 > 2)
            {
                if (0 >= num3--)
                {
                    return num2 == 3;
                }
                int num5 = num4;
                if (num2 <= num5)
                {
                    num5 = 0;
                }
                num4 = num5 - 1;
                if (0 > num4)
                {
                    num4 = num2 - 1;
                }
                int num6 = num4 - 1;
                if (0 > num6)
                {
                    num6 = num2 - 1;
                }
                if (Snip(_contour, num6, num4, num5, num2, array, pointGrid))
                {
                    int item = array[num6];
                    int item2 = array[num4];
                    int item3 = array[num5];
                    _result.Add(item);
                    _result.Add(item2);
                    _result.Add(item3);
                    if (pointGrid != null)
                    {
                        // The clipped corner leaves the grid so it no longer blocks later ears.
                        int num7 = array[num4];
                        pointGrid.RemovePoint(num7, _contour[num7].x, _contour[num7].y);
                    }
                    int num8 = num4;
                    for (int i = num4 + 1; i < num2; i++)
                    {
                        array[num8] = array[i];
                        num8++;
                    }
                    num2--;
                    if (num2 > 2)
                    {
                        num4 %= num2;
                        num6 = (num4 + (num2 - 1)) % num2;
                        num5 = (num4 + 1) % num2;
                        // If the clipped corner's new neighbours coincide, the corner between them
                        // is a zero-area spike. The spike tip and the duplicate are dropped
                        // together without emitting a triangle.
                        if (_contour[array[num6]].x == _contour[array[num5]].x && _contour[array[num6]].y == _contour[array[num5]].y)
                        {
                            if (pointGrid != null)
                            {
                                int num9 = array[num4];
                                int num10 = array[num5];
                                pointGrid.RemovePoint(num9, _contour[num9].x, _contour[num9].y);
                                pointGrid.RemovePoint(num10, _contour[num10].x, _contour[num10].y);
                            }
                            // The duplicate is at index 0 and the tip is last, so element 0 is
                            // shifted out and the shrink drops the tip.
                            if (num5 == 0)
                            {
                                for (int i = 0; i < num4; i++)
                                {
                                    array[i] = array[i + 1];
                                }
                                num4--;
                                num5--;
                                num2 -= 2;
                            }
                            else
                            {
                                if (num4 == num2 - 2)
                                {
                                    num2 -= 2;
                                }
                                else
                                {
                                    int num11 = num2 - 2;
                                    for (int i = num4; i < num11; i++)
                                    {
                                        array[i] = array[i + 2];
                                    }
                                    num2 -= 2;
                                }
                                num4 %= num2;
                                num6 = (num4 + (num2 - 1)) % num2;
                                num5 = (num4 + 1) % num2;
                            }
                        }
                    }
                    if ((num2 & 1) == 0 && num2 > 1)
                    {
                        num4 = (num4 + 1) % num2;
                    }
                    // The failure budget restarts after every clipped ear.
                    num3 = 2 * num2;
                }
            }
            return true;
        }

        public static float Area(IList<Point> contour)
        {
            return AreaX2(contour) * 0.5f;
        }

        /// <summary>
        /// Shoelace sum including the closing edge from last to first. For (0,0),(1,0),(1,1),(0,1)
        /// it gives 2. The sign gives winding, and an empty list gives 0. A repeated closing point
        /// adds a zero term.
        /// </summary>
        public static float AreaX2(IList<Point> contour)
        {
            int count = contour.Count;
            float num = 0f;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                num += contour[index].x * contour[i].y - contour[i].x * contour[index].y;
            }
            return num;
        }

        /// <summary>
        /// Multiplying in double avoids float cancellation when coordinates are large.
        /// </summary>
        public static double AreaX2_highprecision(IList<Point> contour)
        {
            int count = contour.Count;
            double num = 0.0;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                num += (double)contour[index].x * (double)contour[i].y - (double)contour[i].x * (double)contour[index].y;
            }
            return num;
        }

        public static float Area(IList<Vector2> contour)
        {
            return AreaX2(contour) * 0.5f;
        }

        public static float AreaX2(IList<Vector2> contour)
        {
            int count = contour.Count;
            float num = 0f;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                num += contour[index].X * contour[i].Y - contour[i].X * contour[index].Y;
            }
            return num;
        }

        public static double AreaX2_highprecision(IList<Vector2> contour)
        {
            int count = contour.Count;
            double num = 0.0;
            int index = count - 1;
            for (int i = 0; i < count; index = i++)
            {
                num += (double)contour[index].X * (double)contour[i].Y - (double)contour[i].X * (double)contour[index].Y;
            }
            return num;
        }

        /// <summary>
        /// All three edge cross products must be non-negative. This assumes A, B, C wind with
        /// positive area, and it counts points on an edge as inside.
        /// </summary>
        private bool InsideTriangle(float Ax, float Ay, float Bx, float By, float Cx, float Cy, float Px, float Py)
        {
            float num = Cx - Bx;
            float num2 = Cy - By;
            float num3 = Ax - Cx;
            float num4 = Ay - Cy;
            float num5 = Bx - Ax;
            float num6 = By - Ay;
            float num7 = Px - Ax;
            float num8 = Py - Ay;
            float num9 = Px - Bx;
            float num10 = Py - By;
            float num11 = Px - Cx;
            float num12 = Py - Cy;
            float num13 = num * num10 - num2 * num9;
            float num14 = num5 * num8 - num6 * num7;
            float num15 = num3 * num12 - num4 * num11;
            return num13 >= 0f && num15 >= 0f && num14 >= 0f;
        }

        private bool Snip(IList<Point> contour, int u, int v, int w, int n, int[] V, PointGrid grid)
        {
            int num = 0;
            float x = contour[V[u]].x;
            float y = contour[V[u]].y;
            float x2 = contour[V[v]].x;
            float y2 = contour[V[v]].y;
            float x3 = contour[V[w]].x;
            float y3 = contour[V[w]].y;
            // The doubled signed area of the corner must be at least 1E-10. Reflex corners
            // (negative) and near-collinear corners are rejected before any containment test.
            if (1E-10f > (x2 - x) * (y3 - y) - (y2 - y) * (x3 - x))
            {
                return false;
            }
            float num2;
            float num3;
            // With a grid, only points whose cells overlap the triangle's bounding box are tested.
            // Without one, every remaining corner is tested.
            if (grid != null)
            {
                float num4 = Math.Min(Math.Min(x, x2), x3);
                float num5 = Math.Max(Math.Max(x, x2), x3);
                float num6 = Math.Min(Math.Min(y, y2), y3);
                float num7 = Math.Max(Math.Max(y, y2), y3);
                int numResults = 0;
                int[] pointsInRectangle = grid.GetPointsInRectangle(num4, num5, num6, num7, ref numResults);
                int num8 = V[u];
                int num9 = V[v];
                int num10 = V[w];
                for (int i = 0; i < numResults; i++)
                {
                    int num11 = pointsInRectangle[i];
                    if (num11 != num8 && num11 != num9 && num11 != num10)
                    {
                        num2 = contour[num11].x;
                        num3 = contour[num11].y;
                        // A point at the same coordinates as a corner is skipped, so duplicated
                        // vertices do not block the ear. Points on an edge count as inside and do
                        // block it.
                        if ((num2 != x || num3 != y) && (num2 != x2 || num3 != y2) && (num2 != x3 || num3 != y3) && InsideTriangle(x, y, x2, y2, x3, y3, num2, num3))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                for (num = 0; num < n; num++)
                {
                    if (num != u && num != v && num != w)
                    {
                        num2 = contour[V[num]].x;
                        num3 = contour[V[num]].y;
                        if ((num2 != x || num3 != y) && (num2 != x2 || num3 != y2) && (num2 != x3 || num3 != y3) && InsideTriangle(x, y, x2, y2, x3, y3, num2, num3))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private static int[] PruneZeroAreaSegments(IList<Point> _contour, int[] V, int nv)
        {
            bool flag = false;
            int[] array = V;
            // Scanning restarts after each removal until no spike is left or at most two corners
            // remain. When nothing is removed, V itself is returned.
            while (!flag)
            {
                flag = true;
                if (nv > 2)
                {
                    for (int i = 0; i < nv && nv > 2; i++)
                    {
                        // Equal coordinates at i and i + 2 make i + 1 a spike tip. The rebuilt
                        // list starts at i + 2 and leaves out i and i + 1, so it comes back
                        // rotated.
                        int num = (i + 2) % nv;
                        if (_contour[array[i]].x == _contour[array[num]].x && _contour[array[i]].y == _contour[array[num]].y)
                        {
                            int num2 = 0;
                            int num3 = num;
                            int[] array2 = new int[nv - 2];
                            for (int j = 0; j < nv - 2; j++)
                            {
                                array2[num2] = array[num3];
                                num2++;
                                num3 = (num3 + 1) % nv;
                            }
                            array = array2;
                            nv -= 2;
                            flag = false;
                            break;
                        }
                    }
                }
            }
            return array;
        }

        /// <summary>
        /// Each segment's endpoints must lie strictly on opposite sides of the other segment's
        /// line. Touching endpoints and collinear overlap return false.
        /// </summary>
        private static bool LinesIntersect(Point _start1, Point _end1, Point _start2, Point _end2)
        {
            Point point = _start1;
            Point point2 = _end1;
            float num = _start2.x - point.x;
            float num2 = _start2.y - point.y;
            float num3 = point2.x - point.x;
            float num4 = point2.y - point.y;
            float num5 = num * num4 - num2 * num3;
            num = _end2.x - point.x;
            num2 = _end2.y - point.y;
            float num6 = num * num4 - num2 * num3;
            if (num5 * num6 >= 0f)
            {
                return false;
            }
            num = point.x - _start2.x;
            num2 = point.y - _start2.y;
            num3 = _end2.x - _start2.x;
            num4 = _end2.y - _start2.y;
            float num7 = num * num4 - num2 * num3;
            num = point2.x - _start2.x;
            num2 = point2.y - _start2.y;
            num6 = num * num4 - num2 * num3;
            if (num7 * num6 >= 0f)
            {
                return false;
            }
            return true;
        }
    }
}
