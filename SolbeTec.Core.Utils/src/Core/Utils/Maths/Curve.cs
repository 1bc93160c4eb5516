using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// How a Curve joins its control points.
	/// </summary>
	public enum CurveType
	{
		/// <summary>Straight lines between the points.</summary>
		Linear,
		/// <summary>A smooth curve through the points.</summary>
		CatmullRom,
		/// <summary>Cubic Bezier segments: point, two control points, point, ...</summary>
		Bezier,
	}

	/// <summary>
	/// A 2D curve through control points, sampled into a list of points for drawing.
	/// </summary>
	public class Curve
	{
		public List<point> ControlPoints = new List<point>();
		public CurveType Type = CurveType.Linear;
		public bool isClosed;

		/// <summary>
		/// When set, ComputePoints refills one list instead of making a new one each time.
		/// </summary>
		public bool ReuseComputeList;

		private List<point> m_computed;

		public int Count => ControlPoints.Count;

		public void SetType(CurveType _type) => Type = _type;

		public void Clear() => ControlPoints.Clear();

		/// <summary>
		/// Adds the point at the end, or before the index (a negative index adds at the end).
		/// </summary>
		public void AddPoint(point _p, int _index = -1)
		{
			if (_index < 0 || _index >= ControlPoints.Count)
				ControlPoints.Add(_p);
			else
				ControlPoints.Insert(_index, _p);
		}

		public void AddPoints(IEnumerable<point> _points, int _index = -1)
		{
			foreach (point p in _points)
			{
				AddPoint(p, _index);
				if (_index >= 0) _index++;
			}
		}

		public void AddPoints(IEnumerable<ipoint> _points)
		{
			foreach (ipoint p in _points)
				AddPoint(new point(p));
		}

		public point Centre()
		{
			if (ControlPoints.Count == 0) return new point();
			float x = 0, y = 0;
			foreach (point p in ControlPoints)
			{
				x += p.x;
				y += p.y;
			}
			return new point(x / ControlPoints.Count, y / ControlPoints.Count);
		}

		public rect Area()
		{
			rect r = null;
			foreach (point p in ControlPoints)
				r = rect.Union(r, new rect(p.x, p.y, 0, 0));
			return r ?? new rect();
		}

		/// <summary>
		/// Mirrors the points left to right about the centre.
		/// </summary>
		public void Mirror()
		{
			point c = Centre();
			foreach (point p in ControlPoints) p.x = 2 * c.x - p.x;
		}

		/// <summary>
		/// Flips the points top to bottom about the centre.
		/// </summary>
		public void Flip()
		{
			point c = Centre();
			foreach (point p in ControlPoints) p.y = 2 * c.y - p.y;
		}

		/// <summary>
		/// Scales the points about the centre.
		/// </summary>
		public void Scale(point _scale)
		{
			point c = Centre();
			foreach (point p in ControlPoints)
			{
				p.x = c.x + (p.x - c.x) * _scale.x;
				p.y = c.y + (p.y - c.y) * _scale.y;
			}
		}

		/// <summary>
		/// Turns the points about the centre by the angle in degrees (anticlockwise on screen).
		/// </summary>
		public void Rotate(float _degrees)
		{
			point c = Centre();
			double a = -_degrees * Math.PI / 180.0;
			float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
			foreach (point p in ControlPoints)
			{
				float dx = p.x - c.x, dy = p.y - c.y;
				p.x = c.x + dx * cos - dy * sin;
				p.y = c.y + dx * sin + dy * cos;
			}
		}

		public void Reverse() => ControlPoints.Reverse();

		/// <summary>
		/// Whether the polygon through the points turns the same way at every corner; _clockwise
		/// tells which way.
		/// </summary>
		public static bool IsConvex(IList<point> _points, out bool _clockwise)
		{
			_clockwise = false;
			int n = _points.Count;
			if (n < 3) return false;
			int sign = 0;
			for (int i = 0; i < n; i++)
			{
				point a = _points[i], b = _points[(i + 1) % n], c = _points[(i + 2) % n];
				float cross = (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
				if (cross == 0) continue;
				int s = cross > 0 ? 1 : -1;
				if (sign == 0) sign = s;
				else if (s != sign) return false;
			}
			_clockwise = sign > 0;
			return sign != 0;
		}

		public bool IsConvex(out bool _clockwise) => IsConvex(ControlPoints, out _clockwise);

		/// <summary>
		/// Samples the curve with _steps points per segment (closed: the curve's own setting when
		/// not given); includeExtrema adds each Bezier segment's highest and lowest points in y.
		/// </summary>
		public List<point> ComputePoints(int _steps, bool? _closedOrDefault = null, bool includeExtrema = false)
		{
			bool _closed = _closedOrDefault ?? isClosed;
			List<point> result = ReuseComputeList && m_computed != null ? m_computed : new List<point>();
			result.Clear();
			m_computed = result;
			int n = ControlPoints.Count;
			if (n == 0) return result;
			_steps = Math.Max(1, _steps);

			switch (Type)
			{
				case CurveType.CatmullRom:
				{
					List<point> pts = new List<point>(ControlPoints);
					if (_closed && n > 2)
					{
						pts.Insert(0, ControlPoints[n - 1]);
						pts.Add(ControlPoints[0]);
						pts.Add(ControlPoints[1]);
					}
					else
					{
						pts.Insert(0, ControlPoints[0]);
						pts.Add(ControlPoints[n - 1]);
					}
					ComputeCentripetalCatmullRom(pts, ref result, _steps, false, true, false);
					break;
				}
				case CurveType.Bezier:
				{
					result.Add(ControlPoints[0].Clone());
					for (int i = 0; i + 3 < n; i += 3)
					{
						BezierCurveCubic b = new BezierCurveCubic(new Vector2(ControlPoints[i]), new Vector2(ControlPoints[i + 3]), new Vector2(ControlPoints[i + 1]), new Vector2(ControlPoints[i + 2]));
						List<float> ts = new List<float>();
						for (int s = 1; s <= _steps; s++)
							ts.Add(s / (float)_steps);
						if (includeExtrema)
							ts.AddRange(BezierExtremaY(ControlPoints[i].y, ControlPoints[i + 1].y, ControlPoints[i + 2].y, ControlPoints[i + 3].y));
						ts.Sort();
						foreach (float t in ts)
						{
							Vector2 v = b.CalculatePoint(t);
							result.Add(new point(v.X, v.Y));
						}
					}
					break;
				}
				default:
					foreach (point p in ControlPoints)
						result.Add(p.Clone());
					if (_closed && n > 2)
						result.Add(ControlPoints[0].Clone());
					break;
			}
			return result;
		}

		// The t in (0,1) where dy/dt of the cubic Bezier p0..p3 is zero.
		static IEnumerable<float> BezierExtremaY(double _p0, double _p1, double _p2, double _p3)
		{
			double a = 3 * (-_p0 + 3 * _p1 - 3 * _p2 + _p3), b = 6 * (_p0 - 2 * _p1 + _p2), c = 3 * (_p1 - _p0);
			List<double> roots = new List<double>();
			if (Math.Abs(a) < 1e-12) { if (Math.Abs(b) > 1e-12) roots.Add(-c / b); }
			else { double d = b * b - 4 * a * c; if (d >= 0) { roots.Add((-b + Math.Sqrt(d)) / (2 * a)); roots.Add((-b - Math.Sqrt(d)) / (2 * a)); } }
			foreach (double t in roots)
				if (t > 0 && t < 1) yield return (float)t;
		}

		/// <summary>
		/// Centripetal Catmull-Rom through _points[1] .. _points[n-2]; the first and last points
		/// only steer the ends. _iterations points are made per segment; _closed joins the last
		/// segment back to the first, _addLast adds the final point, _clear empties the output first.
		/// </summary>
		public static void ComputeCentripetalCatmullRom(List<point> _points, ref List<point> _output, int _iterations, bool _closed, bool _addLast, bool _clear)
		{
			_output ??= new List<point>();
			if (_clear) _output.Clear();
			int n = _points.Count;
			if (n < 4)
			{
				foreach (point p in _points)
					_output.Add(p.Clone());
				return;
			}
			_iterations = Math.Max(1, _iterations);
			int last = _closed ? n - 1 : n - 2;
			for (int i = 1; i < last; i++)
			{
				point p0 = _points[i - 1], p1 = _points[i], p2 = _points[(i + 1) % n], p3 = _points[(i + 2) % n];
				for (int s = 0; s < _iterations; s++)
					_output.Add(CatmullRomPoint(p0, p1, p2, p3, s / (float)_iterations));
			}
			if (_addLast)
				_output.Add(_points[_closed ? 1 : n - 2].Clone());
		}

		private static point CatmullRomPoint(point _p0, point _p1, point _p2, point _p3, float _t)
		{
			// Knot spacing by the square root of the distance (alpha 0.5).
			static float Knot(float ti, point a, point b) => ti + (float)Math.Max(1e-4, Math.Pow(a.DistanceSquared(b), 0.25));
			float t0 = 0, t1 = Knot(t0, _p0, _p1), t2 = Knot(t1, _p1, _p2), t3 = Knot(t2, _p2, _p3);
			float t = t1 + (t2 - t1) * _t;
			point a1 = Mix(_p0, _p1, t0, t1, t), a2 = Mix(_p1, _p2, t1, t2, t), a3 = Mix(_p2, _p3, t2, t3, t);
			point b1 = Mix(a1, a2, t0, t2, t), b2 = Mix(a2, a3, t1, t3, t);
			return Mix(b1, b2, t1, t2, t);
		}

		private static point Mix(point _a, point _b, float _ta, float _tb, float _t)
		{
			float wa = (_tb - _t) / (_tb - _ta), wb = (_t - _ta) / (_tb - _ta);
			return new point(_a.x * wa + _b.x * wb, _a.y * wa + _b.y * wb);
		}
	}
}
