using System;
using System.Globalization;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A 2D position in floats; a class, so "no point" is null. Cloneable, as the style manager
	/// gives each styled object its own copy of a style value.
	/// </summary>
	public class point : IEquatable<point>, ICloneable
	{
		public float x;
		public float y;

		public static point Empty => new point(0, 0);

		public point()
		{
		}

		public point(float _x, float _y)
		{
			x = _x;
			y = _y;
		}

		public point(point _other)
		{
			x = _other.x;
			y = _other.y;
		}

		/// <summary>
		/// Reads "x,y" as ToString writes it.
		/// </summary>
		public point(string _text)
		{
			string[] parts = _text.Split(',');
			x = float.Parse(parts[0], CultureInfo.InvariantCulture);
			y = float.Parse(parts[1], CultureInfo.InvariantCulture);
		}

		public point(ipoint _other)
		{
			x = _other.x;
			y = _other.y;
		}

		public void Set(float _x, float _y)
		{
			x = _x;
			y = _y;
		}

		public point Clone() => new point(x, y);

		object ICloneable.Clone() => Clone();

		public double DistanceSquared(point _other)
		{
			double dx = _other.x - x, dy = _other.y - y;
			return dx * dx + dy * dy;
		}

		public double DistanceSquared(ipoint _other) => DistanceSquared(new point(_other));

		public double Distance(point _other) => Math.Sqrt(DistanceSquared(_other));

		public double Distance(float _x, float _y) => Distance(new point(_x, _y));

		/// <summary>
		/// Angle towards the other point in radians, anticlockwise on screen (y grows downwards).
		/// </summary>
		public double DirectionRadians(point _other) => Math.Atan2(y - _other.y, _other.x - x);

		/// <summary>
		/// Angle towards the other point in degrees (0 to 360), anticlockwise on screen.
		/// </summary>
		public double Direction(point _other)
		{
			double deg = DirectionRadians(_other) * (180.0 / Math.PI);
			return deg < 0 ? deg + 360.0 : deg;
		}

		public double Direction(ipoint _other) => Direction(new point(_other));

		public static point operator +(point _a, point _b) => new point(_a.x + _b.x, _a.y + _b.y);
		public static point operator -(point _a, point _b) => new point(_a.x - _b.x, _a.y - _b.y);
		public static point operator -(point _a) => new point(-_a.x, -_a.y);
		public static point operator *(point _a, float _s) => new point(_a.x * _s, _a.y * _s);
		public static point operator *(float _s, point _a) => new point(_a.x * _s, _a.y * _s);
		public static point operator *(point _a, point _b) => new point(_a.x * _b.x, _a.y * _b.y);
		public static point operator /(point _a, float _s) => new point(_a.x / _s, _a.y / _s);

		public static bool operator ==(point _a, point _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (_a is null || _b is null) return false;
			return _a.x == _b.x && _a.y == _b.y;
		}

		public static bool operator !=(point _a, point _b) => !(_a == _b);

		public static implicit operator point(ipoint _p) => _p == null ? null : new point(_p);

		public bool Equals(point _other) => this == _other;
		public override bool Equals(object _obj) => _obj is point p && this == p;
		public override int GetHashCode() => HashCode.Combine(x, y);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", x, y);
	}
}
