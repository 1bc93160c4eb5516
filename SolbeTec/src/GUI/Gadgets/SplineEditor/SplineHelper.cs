using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.SplineEditor
{
    sealed internal class SplineHelper
    {
        /// <summary>
        /// /Makes circle in order to smooth Dev users spline curves
        /// </summary>
        /// <param name="_x">x image point of circle</param>
        /// <param name="_y">y image point of circle</param>
        /// <param name="_radius">Radius of circles</param>
        /// <param name="_smoothness">Number of segments</param>
        public IEnumerable<point> MakeCircle(float _x, float _y, float _radius, float _smoothness)
        {
            // Angle step in radians per segment, e.g. a smoothness of 8 gives a step of about
            // 0.785. Zero smoothness makes the step infinite, so only the start point and the
            // closing point are added.
            var x = 2 * Math.PI / _smoothness;
            IList<point> points = new List<point>();

            // Floating-point accumulation can leave the last step just under 2π, which adds an
            // extra point that sits almost on the start point.
            for (var i = 0.0; i < 2 * Math.PI; i += x)
            {
                points.Add(new point(_x + _radius * (float)Math.Cos(i), _y + _radius * (float)Math.Sin(i)));
            }
            // The angle-zero point is appended again so the polyline closes back on its first
            // point.
            points.Add(new point(_x + _radius * (float)Math.Cos(0), _y + _radius * (float)Math.Sin(0))); //make a full circle                

            return points;
        }
    }
}
