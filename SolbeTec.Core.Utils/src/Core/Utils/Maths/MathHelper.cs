using System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Small maths helpers used all over the GUI.
	/// </summary>
	public static class MathHelper
	{
		public const float Pi = (float)Math.PI;
		public const float TwoPi = (float)(Math.PI * 2);
		public const float PiOver2 = (float)(Math.PI / 2);

		public static int Clamp(int _value, int _min, int _max) => _value < _min ? _min : (_value > _max ? _max : _value);
		public static long Clamp(long _value, long _min, long _max) => _value < _min ? _min : (_value > _max ? _max : _value);
		public static float Clamp(float _value, float _min, float _max) => _value < _min ? _min : (_value > _max ? _max : _value);
		public static double Clamp(double _value, double _min, double _max) => _value < _min ? _min : (_value > _max ? _max : _value);

		public static float DegreesToRadians(float _degrees) => _degrees * (Pi / 180.0f);
		public static double DegreesToRadians(double _degrees) => _degrees * (Math.PI / 180.0);
		public static float RadiansToDegrees(float _radians) => _radians * (180.0f / Pi);
		public static double RadiansToDegrees(double _radians) => _radians * (180.0 / Math.PI);

		public static float Lerp(float _from, float _to, float _t) => _from + (_to - _from) * _t;

		public static double Distance(float _x1, float _y1, float _x2, float _y2)
		{
			double dx = _x2 - _x1, dy = _y2 - _y1;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		/// <summary>
		/// Wraps the value into min..max inclusive, e.g. Wrap(11, 0, 9) is 1.
		/// </summary>
		public static int Wrap(int _value, int _min, int _max)
		{
			int range = _max - _min + 1;
			if (range <= 0) return _min;
			int v = (_value - _min) % range;
			if (v < 0) v += range;
			return _min + v;
		}
	}

	/// <summary>
	/// A cubic Bezier curve from a start point to an end point with two control points.
	/// </summary>
	public class BezierCurveCubic
	{
		public Vector2 StartAnchor;
		public Vector2 EndAnchor;
		public Vector2 FirstControlPoint;
		public Vector2 SecondControlPoint;

		public BezierCurveCubic(Vector2 _startAnchor, Vector2 _endAnchor, Vector2 _firstControlPoint, Vector2 _secondControlPoint)
		{
			StartAnchor = _startAnchor;
			EndAnchor = _endAnchor;
			FirstControlPoint = _firstControlPoint;
			SecondControlPoint = _secondControlPoint;
		}

		/// <summary>
		/// The point at t (0 = start, 1 = end).
		/// </summary>
		public Vector2 CalculatePoint(float _t)
		{
			float u = 1.0f - _t;
			return StartAnchor * (u * u * u) + FirstControlPoint * (3 * u * u * _t) + SecondControlPoint * (3 * u * _t * _t) + EndAnchor * (_t * _t * _t);
		}
	}

	/// <summary>
	/// A polygon given by its corner points (an oriented bounding box has four).
	/// </summary>
	public class polygon
	{
		public point[] vertices;

		public polygon(int _count)
		{
			vertices = new point[_count];
			for (int i = 0; i < _count; i++)
				vertices[i] = new point();
		}

		public polygon(polygon _other)
		{
			vertices = new point[_other.vertices.Length];
			for (int i = 0; i < vertices.Length; i++)
				vertices[i] = _other.vertices[i]?.Clone();
		}

		/// <summary>
		/// The axis aligned rect around the corners.
		/// </summary>
		public rect Area()
		{
			rect r = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, false);
			foreach (point p in vertices)
			{
				r.left = Math.Min(r.left, p.x);
				r.top = Math.Min(r.top, p.y);
				r.right = Math.Max(r.right, p.x);
				r.bottom = Math.Max(r.bottom, p.y);
			}
			return r;
		}

		public point Centre()
		{
			float x = 0, y = 0;
			foreach (point p in vertices)
			{
				x += p.x;
				y += p.y;
			}
			return new point(x / vertices.Length, y / vertices.Length);
		}

		/// <summary>
		/// Whether the point is inside (even-odd rule).
		/// </summary>
		public bool Hits(float _x, float _y)
		{
			bool inside = false;
			for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
			{
				point a = vertices[i], b = vertices[j];
				if ((a.y > _y) != (b.y > _y) && _x < (b.x - a.x) * (_y - a.y) / (b.y - a.y) + a.x)
					inside = !inside;
			}
			return inside;
		}

		/// <summary>
		/// Whether the rect touches the polygon: a corner of either inside the other, or crossing edges.
		/// </summary>
		public bool Hits(rect _r)
		{
			if (_r == null) return false;
			foreach (point p in vertices)
				if (_r.Contains(p)) return true;
			if (Hits(_r.left, _r.top) || Hits(_r.right, _r.top) || Hits(_r.right, _r.bottom) || Hits(_r.left, _r.bottom)) return true;
			point[] rc = { new point(_r.left, _r.top), new point(_r.right, _r.top), new point(_r.right, _r.bottom), new point(_r.left, _r.bottom) };
			for (int i = 0; i < vertices.Length; i++)
			{
				point a = vertices[i], b = vertices[(i + 1) % vertices.Length];
				for (int k = 0; k < 4; k++)
					if (SegmentsCross(a, b, rc[k], rc[(k + 1) % 4])) return true;
			}
			return false;
		}

		private static bool SegmentsCross(point _a, point _b, point _c, point _d)
		{
			static float Cross(point o, point p, point q) => (p.x - o.x) * (q.y - o.y) - (p.y - o.y) * (q.x - o.x);
			float d1 = Cross(_c, _d, _a), d2 = Cross(_c, _d, _b), d3 = Cross(_a, _b, _c), d4 = Cross(_a, _b, _d);
			return ((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0));
		}

		/// <summary>
		/// Moves every corner away from the centre by the margins.
		/// </summary>
		public void Extrude(float _x, float _y)
		{
			point c = Centre();
			foreach (point p in vertices)
			{
				p.x += p.x < c.x ? -_x : (p.x > c.x ? _x : 0);
				p.y += p.y < c.y ? -_y : (p.y > c.y ? _y : 0);
			}
		}

		/// <summary>
		/// Turns the corners about the centre by the angle in degrees (anticlockwise on screen).
		/// </summary>
		public void Rotate(float _degrees)
		{
			point c = Centre();
			double a = -_degrees * Math.PI / 180.0;
			float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
			foreach (point p in vertices)
			{
				float dx = p.x - c.x, dy = p.y - c.y;
				p.x = c.x + dx * cos - dy * sin;
				p.y = c.y + dx * sin + dy * cos;
			}
		}
	}
}
