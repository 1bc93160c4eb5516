/*
 * Builds a circle outline as a list of points around a centre.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.SplineEd
{
    internal class SplineHelper
    {
        public IEnumerable<point> MakeCircle(float _x, float _y, float _radius, float _smoothness)
        {
            // The angle step is 2π divided by _smoothness. For example, 4 gives steps of π/2, so
            // points at 0, π/2, π and 3π/2.
            double da = Math.PI * 2.0 / _smoothness;
            IList<point> anc = new List<point>();
            for (double a = 0.0f; a < Math.PI * 2.0; a += da)
            {
                anc.Add(new point(_x + _radius * (float)Math.Cos(a), _y + _radius * (float)Math.Sin(a)));
            }
            
            // Repeats the angle-zero point so the outline closes.
            anc.Add(new point(_x + _radius * (float)Math.Cos(0.0f), _y + _radius * (float)Math.Sin(0.0f)));
            
            return anc;  
        }       
    }
}
