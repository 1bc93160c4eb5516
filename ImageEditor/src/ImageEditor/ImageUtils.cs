using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor
{
    /// <summary>
    /// ImageUtils
    /// Some useful functions I've written over time for colour manipulation and such
    /// </summary>
    internal static class ImageUtils
    {
        /// <summary>
        /// ClampRegion
        /// </summary>
        public static irect ClampRegion(irect _region, int _width, int _height, bool _bNormalise = false)
        {
            irect newRegion = new irect(_region);
            if (_bNormalise)
            {
                // Normalising only happens on request; otherwise a negative width or height passes
                // through to the clamping unchanged.
                if (newRegion.w < 0)
                {
                    // normalise it first (just in case x2 < x1)
                    newRegion.x = newRegion.right;
                    newRegion.w = -newRegion.w;
                }
                if (newRegion.h < 0)
                {
                    // normalise it first (just in case y2 < y1)
                    newRegion.y = newRegion.bottom;
                    newRegion.h = -newRegion.h;
                }
            }

            // can't use left/right as accessors because they test the w/h which are currently unclamped
            int r = newRegion.right;
            int b = newRegion.bottom;

            // now clamp to texture/clip bounds:
            newRegion.x = MathHelper.Clamp(newRegion.x, 0, _width);
            newRegion.y = MathHelper.Clamp(newRegion.y, 0, _height);
            // Both edges clamp to 0..width/height inclusive, so a region wholly outside the
            // texture collapses to zero size on the border rather than failing.
            newRegion.right = MathHelper.Clamp(r, 0, (_width));
            newRegion.bottom = MathHelper.Clamp(b, 0, (_height));

            return newRegion;
        }

        public static irect MergeRects(irect _r0, irect _r1)
        {
            int l = Math.Min(_r0.left, _r1.left);
            int r = Math.Max(_r0.right, _r1.right);
            int t = Math.Min(_r0.top, _r1.top);
            int b = Math.Max(_r0.bottom, _r1.bottom);
            // The result covers both rectangles, including any gap between them.
            return new irect(l, t, r, b, false);
        }

        public static uint ColourToInt(Colour rgb)
        {
            return rgb.Value;
        }

        public static Colour ARGBToColour(uint _argb)
        {
            return new Colour(_argb);
        }

        /// <summary>
        /// This function uses the Bresenham algorithm to calculate the cells that a line must pass through.
        /// You give it a starting cell and an ending cell and it returns all the cells that lie between them
        /// </summary>
        public static List<ipoint> GetLinePoints(ipoint _startPos, ipoint _endPos, ipoint _step)
        {
            List<ipoint> points = new List<ipoint>(16);

            // Find the large area          
            ipoint delta = new ipoint(_endPos.x - _startPos.x, _endPos.y - _startPos.y);
            // Integer division truncates toward zero, so a partial final step is dropped; a zero
            // step component throws DivideByZeroException.
            delta.x /= _step.x;
            delta.y /= _step.y;

            int incx = (delta.x > 0 ? 1 : 0) - (delta.x < 0 ? 1 : 0);
            int incy = (delta.y > 0 ? 1 : 0) - (delta.y < 0 ? 1 : 0);

            ipoint cell = new ipoint(0, 0);
            ipoint destCell = new ipoint(delta.x, delta.y);
            // Deltas are doubled so the half-delta in the error term stays an integer.
            delta.x = Math.Abs(delta.x) << 1;
            delta.y = Math.Abs(delta.y) << 1;

            // Add start point
            points.Add(new ipoint(_startPos));

            if (delta.x >= delta.y)
            {
                // Line is closer to horizontal
                int err = delta.y - (delta.x >> 1);           // calculate error term
                while (cell.x != destCell.x)
                {
                    // On an exact tie the minor axis only steps when moving in the positive
                    // direction, so a line and its reverse can pick different cells.
                    if ((err > 0) || ((err == 0) && incx > 0))
                    {
                        err -= delta.x;
                        cell.y += incy;
                    }
                    err += delta.y;
                    cell.x += incx;
                    // Example: start (0,0), end (8,4), step (2,2) gives (0,0), (2,2), (4,2),
                    // (6,4), (8,4).
                    points.Add(new ipoint(_startPos.x + (cell.x * _step.x), _startPos.y + (cell.y * _step.y)));
                }
            }
            else
            {
                // Line is closer to vertical
                int err = delta.x - (delta.y >> 1); // calculate error term
                while (cell.y != destCell.y)
                {
                    if ((err > 0) || ((err == 0) && incy > 0))
                    {
                        err -= delta.y;
                        cell.x += incx;
                    }
                    err += delta.x;
                    cell.y += incy;
                    points.Add(new ipoint(_startPos.x + (cell.x * _step.x), _startPos.y + (cell.y * _step.y)));
                }
            }

            return points;
        }

    } // End of ImageUtils
}
