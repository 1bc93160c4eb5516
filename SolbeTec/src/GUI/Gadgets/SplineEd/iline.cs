using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A line segment between two integer points. The points are held by reference, so a caller
    /// that moves them calls Calculate before the next distance test.
    /// </summary>
    public class iline
    //---------------------------------------------------------------------------
    {
        public ipoint start;
        public ipoint end;

        private float m_dx;
        private float m_dy;
        private float m_lengthSq;

        //---------------------------------------------------------------------------
        public iline(ipoint _start, ipoint _end)
        {
            start = _start;
            end = _end;
            Calculate();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Takes the segment's direction and length from the current end points.
        /// </summary>
        public void Calculate()
        {
            m_dx = end.x - start.x;
            m_dy = end.y - start.y;
            m_lengthSq = m_dx * m_dx + m_dy * m_dy;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The signed distance, in whole pixels, of _p from the line through the segment, and in _t where the
        /// nearest point of that line falls (0 at start, 1 at end, outside 0..1 beyond the ends).
        /// A segment of no length gives the distance to its start and _t 0.
        /// </summary>
        public int PointDistance(ipoint _p, out float _t)
        {
            float px = _p.x - start.x;
            float py = _p.y - start.y;
            if (m_lengthSq <= 0.0f)
            {
                _t = 0.0f;
                return (int)Math.Round(Math.Sqrt(px * px + py * py));
            }
            _t = (px * m_dx + py * m_dy) / m_lengthSq;
            return (int)Math.Round((px * m_dy - py * m_dx) / Math.Sqrt(m_lengthSq));
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Whether _p lies within _tolerance of the segment (between its ends); _dist is its
        /// distance from the line.
        /// </summary>
        public bool IntersectsWith(ipoint _p, out float _dist, float _tolerance)
        {
            _dist = Math.Abs(PointDistance(_p, out float t));
            return t >= 0.0f && t <= 1.0f && _dist <= _tolerance;
        }
    }
}
