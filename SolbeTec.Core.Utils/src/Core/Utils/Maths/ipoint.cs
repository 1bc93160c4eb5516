/*
 * A mutable integer 2D point held by reference, with value equality that treats two nulls as equal
 * and conversions from floats and from point.
 */
using System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A 2D position in ints (pixels, cells); a class, so "no point" is null.
	/// </summary>
	public class ipoint : IEquatable<ipoint>
	{
		public int x;
		public int y;

		public ipoint()
		{
		}

		public ipoint(int _x, int _y)
		{
			x = _x;
			y = _y;
		}

		/// <summary>
		/// Floats are truncated towards zero.
		/// </summary>
		public ipoint(float _x, float _y)
		{
			// Casting truncates towards zero, so (-1.7, 2.9) becomes (-1, 2).
			x = (int)_x;
			y = (int)_y;
		}

		/// <summary>
		/// Copies the values; the new point shares nothing with the source, which must not be null.
		/// </summary>
		public ipoint(ipoint _other)
		{
			x = _other.x;
			y = _other.y;
		}

		public ipoint(point _other) : this(_other.x, _other.y)
		{
		}

		/// <summary>
		/// Gives an independent copy, which matters because ipoint is a mutable reference type.
		/// </summary>
		public ipoint Clone() => new ipoint(x, y);

		public static ipoint operator +(ipoint _a, ipoint _b) => new ipoint(_a.x + _b.x, _a.y + _b.y);
		public static ipoint operator -(ipoint _a, ipoint _b) => new ipoint(_a.x - _b.x, _a.y - _b.y);
		public static ipoint operator *(ipoint _a, int _s) => new ipoint(_a.x * _s, _a.y * _s);

		public static bool operator ==(ipoint _a, ipoint _b)
		{
			// Reference check first, so two nulls are equal and null never equals a real point.
			if (ReferenceEquals(_a, _b)) return true;
			if (_a is null || _b is null) return false;
			return _a.x == _b.x && _a.y == _b.y;
		}

		public static bool operator !=(ipoint _a, ipoint _b) => !(_a == _b);

		/// <summary>
		/// Null maps to null instead of throwing.
		/// </summary>
		public static explicit operator ipoint(point _p) => _p == null ? null : new ipoint(_p);

		public bool Equals(ipoint _other) => this == _other;
		public override bool Equals(object _obj) => _obj is ipoint p && this == p;
		public override int GetHashCode() => HashCode.Combine(x, y);
		/// <summary>
		/// Comma without a space, e.g. "3,4".
		/// </summary>
		public override string ToString() => x + "," + y;
	}
}
