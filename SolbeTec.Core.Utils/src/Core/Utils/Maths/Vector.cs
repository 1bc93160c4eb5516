/*
 * Float vectors in two, three and four dimensions and a rotation quaternion are defined here as
 * mutable value types, alongside a double-precision three-component vector and 3x3 matrix that are
 * reference types. Vector3 and Vector4 multiply against Matrix4 as row vectors, so a matrix's Row3
 * carries the translation and positions pick it up through an implicit w of 1. Rotating a Vector3
 * by a Quaternion goes through Vector3.Transform, which expects a unit quaternion and does not
 * normalize it. Equality is always an exact per-component comparison, and ToString always formats
 * with the invariant culture.
 */
using System;
using System.Globalization;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A 2D vector of floats (value type).
	/// </summary>
	public struct Vector2 : IEquatable<Vector2>
	{
		public float X;
		public float Y;

		/// <summary>
		/// Shared read-only origin; since Vector2 is a struct, callers get a copy and cannot change
		/// it through a local variable.
		/// </summary>
		public static readonly Vector2 Zero = new Vector2(0, 0);

		public Vector2(float _x, float _y)
		{
			X = _x;
			Y = _y;
		}

		/// <summary>
		/// ipoint is a class, so a null argument throws NullReferenceException when x is read; ints
		/// above 2^24 in size lose precision when they become floats.
		/// </summary>
		public Vector2(ipoint _p) : this(_p.x, _p.y)
		{
		}

		/// <summary>
		/// Reads the x and y members of the given point and passes them to the float constructor.
		/// </summary>
		public Vector2(point _p) : this(_p.x, _p.y)
		{
		}

		/// <summary>
		/// Euclidean length through MathF.Sqrt, e.g. (3, 4) gives 5; components around 1.8e19 or
		/// larger make the squares overflow to infinity.
		/// </summary>
		public float Length => MathF.Sqrt(X * X + Y * Y);
		/// <summary>
		/// Performs exactly the same computation as Length.
		/// </summary>
		public float LengthFast => Length;
		/// <summary>
		/// Avoids the square root, so it suits comparing distances: (3, 4) gives 25.
		/// </summary>
		public float LengthSquared => X * X + Y * Y;

		/// <summary>
		/// The vector turned a quarter turn: (-Y, X).
		/// </summary>
		public Vector2 PerpendicularLeft => new Vector2(-Y, X);
		/// <summary>
		/// The opposite quarter turn to PerpendicularLeft: (1, 0) becomes (0, -1).
		/// </summary>
		public Vector2 PerpendicularRight => new Vector2(Y, -X);

		/// <summary>
		/// Scales to length 1; a zero vector stays zero.
		/// </summary>
		public void Normalize()
		{
			// The test is for an exact zero length only, so any non-zero vector, however tiny, is
			// divided through.
			float len = Length;
			if (len == 0) return;
			X /= len;
			Y /= len;
		}

		/// <summary>
		/// Normalizes a copy of this struct, so the receiver is left unchanged.
		/// </summary>
		public Vector2 Normalized()
		{
			Vector2 v = this;
			v.Normalize();
			return v;
		}

		/// <summary>
		/// Normalized through the reciprocal of the length.
		/// </summary>
		public Vector2 NormalizedFast()
		{
			// One division and two multiplications instead of two divisions, so results can differ
			// from Normalized in the last bit; a zero vector is returned as it is.
			float len = Length;
			if (len == 0) return this;
			float inv = 1.0f / len;
			return new Vector2(X * inv, Y * inv);
		}

		public static float Dot(Vector2 _a, Vector2 _b) => _a.X * _b.X + _a.Y * _b.Y;
		/// <summary>
		/// Same result as the vector-times-scalar operator.
		/// </summary>
		public static Vector2 Multiply(Vector2 _v, float _s) => new Vector2(_v.X * _s, _v.Y * _s);

		public static Vector2 operator +(Vector2 _a, Vector2 _b) => new Vector2(_a.X + _b.X, _a.Y + _b.Y);
		public static Vector2 operator -(Vector2 _a, Vector2 _b) => new Vector2(_a.X - _b.X, _a.Y - _b.Y);
		public static Vector2 operator -(Vector2 _a) => new Vector2(-_a.X, -_a.Y);
		public static Vector2 operator *(Vector2 _v, float _s) => new Vector2(_v.X * _s, _v.Y * _s);
		public static Vector2 operator *(float _s, Vector2 _v) => new Vector2(_v.X * _s, _v.Y * _s);
		/// <summary>
		/// Component-wise product, not a dot product: (2, 3) * (4, 5) gives (8, 15).
		/// </summary>
		public static Vector2 operator *(Vector2 _a, Vector2 _b) => new Vector2(_a.X * _b.X, _a.Y * _b.Y);
		/// <summary>
		/// Division by zero follows IEEE float rules and yields infinities or NaN, never an
		/// exception.
		/// </summary>
		public static Vector2 operator /(Vector2 _v, float _s) => new Vector2(_v.X / _s, _v.Y / _s);
		/// <summary>
		/// Exact float comparison: 0 and -0 compare equal, while a vector holding NaN is never
		/// equal to anything, itself included.
		/// </summary>
		public static bool operator ==(Vector2 _a, Vector2 _b) => _a.X == _b.X && _a.Y == _b.Y;
		public static bool operator !=(Vector2 _a, Vector2 _b) => !(_a == _b);

		public bool Equals(Vector2 _other) => this == _other;
		public override bool Equals(object _obj) => _obj is Vector2 v && this == v;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		/// <summary>
		/// Invariant culture keeps '.' as the decimal separator, e.g. "(1.5, 2)", whatever the
		/// user's locale.
		/// </summary>
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
	}

	/// <summary>
	/// A 3D vector of floats (value type).
	/// </summary>
	public struct Vector3 : IEquatable<Vector3>
	{
		public float X;
		public float Y;
		public float Z;

		/// <summary>
		/// Puts the same value into all three components, e.g. 2 gives (2, 2, 2).
		/// </summary>
		public Vector3(float _value) : this(_value, _value, _value)
		{
		}

		public Vector3(float _x, float _y, float _z)
		{
			X = _x;
			Y = _y;
			Z = _z;
		}

		/// <summary>
		/// Widens a 2D vector by appending the given Z.
		/// </summary>
		public Vector3(Vector2 _v, float _z) : this(_v.X, _v.Y, _z)
		{
		}

		public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
		public float LengthSquared => X * X + Y * Y + Z * Z;
		/// <summary>
		/// Drops Z and keeps X and Y.
		/// </summary>
		public Vector2 Xy => new Vector2(X, Y);

		public void Normalize()
		{
			float len = Length;
			if (len == 0) return;
			X /= len;
			Y /= len;
			Z /= len;
		}

		/// <summary>
		/// The argument arrives as a copy, so normalizing it leaves the caller's vector unchanged.
		/// </summary>
		public static Vector3 Normalize(Vector3 _v)
		{
			_v.Normalize();
			return _v;
		}

		public static float Dot(Vector3 _a, Vector3 _b) => _a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z;

		/// <summary>
		/// Right-handed cross product: X (1,0,0) crossed with Y (0,1,0) gives (0, 0, 1).
		/// </summary>
		public static Vector3 Cross(Vector3 _a, Vector3 _b) => new Vector3(_a.Y * _b.Z - _a.Z * _b.Y, _a.Z * _b.X - _a.X * _b.Z, _a.X * _b.Y - _a.Y * _b.X);

		/// <summary>
		/// The position moved by the matrix (row vector times matrix, with w = 1).
		/// </summary>
		public static Vector3 TransformPosition(Vector3 _v, Matrix4 _m)
		{
			TransformPosition(in _v, in _m, out Vector3 result);
			return result;
		}

		public static void TransformPosition(in Vector3 _v, in Matrix4 _m, out Vector3 _result)
		{
			// Each output component is the vector dotted with a matrix column plus Row3 of that
			// column; the W column is never read and no divide by w is made. With identity
			// rotation and Row3 = (5, 6, 7, 1), (1, 2, 3) becomes (6, 8, 10).
			_result = new Vector3(
				_v.X * _m.Row0.X + _v.Y * _m.Row1.X + _v.Z * _m.Row2.X + _m.Row3.X,
				_v.X * _m.Row0.Y + _v.Y * _m.Row1.Y + _v.Z * _m.Row2.Y + _m.Row3.Y,
				_v.X * _m.Row0.Z + _v.Y * _m.Row1.Z + _v.Z * _m.Row2.Z + _m.Row3.Z);
		}

		/// <summary>
		/// Goes through TransformPosition, so Row3's translation is always applied, even when the
		/// input is a direction.
		/// </summary>
		public static Vector3 Transform(Vector3 _v, Matrix4 _m) => TransformPosition(_v, _m);

		/// <summary>
		/// The vector turned by the rotation.
		/// </summary>
		public static Vector3 Transform(Vector3 _v, Quaternion _q)
		{
			// v + 2 * cross(q.xyz, cross(q.xyz, v) + w * v)
			Vector3 u = new Vector3(_q.X, _q.Y, _q.Z);
			// Worked example: q = (0, 0, 0.7071, 0.7071), a quarter turn about Z, gives t =
			// (0.7071, 0.7071, 0) for v = (1, 0, 0), and the result below is (0, 1, 0).
			Vector3 t = Cross(u, _v) + _v * _q.W;
			return _v + Cross(u, t) * 2.0f;
		}

		public static Vector3 operator +(Vector3 _a, Vector3 _b) => new Vector3(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z);
		public static Vector3 operator -(Vector3 _a, Vector3 _b) => new Vector3(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z);
		public static Vector3 operator -(Vector3 _a) => new Vector3(-_a.X, -_a.Y, -_a.Z);
		public static Vector3 operator *(Vector3 _v, float _s) => new Vector3(_v.X * _s, _v.Y * _s, _v.Z * _s);
		/// <summary>
		/// Defined through the vector-first operator, so both operand orders give the same result.
		/// </summary>
		public static Vector3 operator *(float _s, Vector3 _v) => _v * _s;
		public static Vector3 operator /(Vector3 _v, float _s) => new Vector3(_v.X / _s, _v.Y / _s, _v.Z / _s);
		/// <summary>
		/// Same exact comparison rule as Vector2, NaN included.
		/// </summary>
		public static bool operator ==(Vector3 _a, Vector3 _b) => _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z;
		public static bool operator !=(Vector3 _a, Vector3 _b) => !(_a == _b);

		public bool Equals(Vector3 _other) => this == _other;
		public override bool Equals(object _obj) => _obj is Vector3 v && this == v;
		public override int GetHashCode() => HashCode.Combine(X, Y, Z);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
	}

	/// <summary>
	/// A 4D vector of floats (value type); the rows of a Matrix4.
	/// </summary>
	public struct Vector4 : IEquatable<Vector4>
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public Vector4(float _x, float _y, float _z, float _w)
		{
			X = _x;
			Y = _y;
			Z = _z;
			W = _w;
		}

		/// <summary>
		/// Drops W; there is no divide by W.
		/// </summary>
		public Vector3 Xyz => new Vector3(X, Y, Z);
		/// <summary>
		/// Includes W in the sum, unlike Vector3.Length.
		/// </summary>
		public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);

		public static float Dot(Vector4 _a, Vector4 _b) => _a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z + _a.W * _b.W;

		/// <summary>
		/// The row vector times the matrix.
		/// </summary>
		public static Vector4 operator *(Vector4 _v, Matrix4 _m) => new Vector4(
			_v.X * _m.Row0.X + _v.Y * _m.Row1.X + _v.Z * _m.Row2.X + _v.W * _m.Row3.X,
			_v.X * _m.Row0.Y + _v.Y * _m.Row1.Y + _v.Z * _m.Row2.Y + _v.W * _m.Row3.Y,
			_v.X * _m.Row0.Z + _v.Y * _m.Row1.Z + _v.Z * _m.Row2.Z + _v.W * _m.Row3.Z,
			_v.X * _m.Row0.W + _v.Y * _m.Row1.W + _v.Z * _m.Row2.W + _v.W * _m.Row3.W);

		/// <summary>
		/// The vector moved by the matrix: the same as vector times matrix, as the matrices keep
		/// translation in the last row.
		/// </summary>
		public static Vector4 operator *(Matrix4 _m, Vector4 _v) => _v * _m;

		/// <summary>
		/// Scales all four components, W included.
		/// </summary>
		public static Vector4 operator *(Vector4 _v, float _s) => new Vector4(_v.X * _s, _v.Y * _s, _v.Z * _s, _v.W * _s);
		public static Vector4 operator +(Vector4 _a, Vector4 _b) => new Vector4(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z, _a.W + _b.W);
		public static Vector4 operator -(Vector4 _a, Vector4 _b) => new Vector4(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z, _a.W - _b.W);
		/// <summary>
		/// Exact per-component comparison, as in Vector2.
		/// </summary>
		public static bool operator ==(Vector4 _a, Vector4 _b) => _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z && _a.W == _b.W;
		public static bool operator !=(Vector4 _a, Vector4 _b) => !(_a == _b);

		public bool Equals(Vector4 _other) => this == _other;
		public override bool Equals(object _obj) => _obj is Vector4 v && this == v;
		public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", X, Y, Z, W);
	}

	/// <summary>
	/// A rotation as a unit quaternion (value type).
	/// </summary>
	public struct Quaternion
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		/// <summary>
		/// W comes last, so (0, 0, 0, 1) is the rotation that changes nothing.
		/// </summary>
		public static readonly Quaternion Identity = new Quaternion(0, 0, 0, 1);

		public Quaternion(float _x, float _y, float _z, float _w)
		{
			X = _x;
			Y = _y;
			Z = _z;
			W = _w;
		}

		public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);

		/// <summary>
		/// A zero quaternion stays zero instead of becoming NaN; any other value is scaled to unit
		/// length, which Vector3.Transform relies on.
		/// </summary>
		public void Normalize()
		{
			float len = Length;
			if (len == 0) return;
			X /= len;
			Y /= len;
			Z /= len;
			W /= len;
		}

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", X, Y, Z, W);
	}

	/// <summary>
	/// A 3D vector of doubles, the rows of a Matrix3d.
	/// </summary>
	public class Vector3d
	{
		public double X;
		public double Y;
		public double Z;

		/// <summary>
		/// All components start at zero.
		/// </summary>
		public Vector3d()
		{
		}

		public Vector3d(double _x, double _y, double _z)
		{
			X = _x;
			Y = _y;
			Z = _z;
		}

		/// <summary>
		/// Copies the three values, so the new vector and the source never share state; a null
		/// source throws.
		/// </summary>
		public Vector3d(Vector3d _other) : this(_other.X, _other.Y, _other.Z)
		{
		}

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
	}

	/// <summary>
	/// A 3x3 matrix of doubles (2D affine transforms of vector shapes), kept as three rows.
	/// </summary>
	public class Matrix3d
	{
		public Vector3d Row0;
		public Vector3d Row1;
		public Vector3d Row2;

		/// <summary>
		/// A property, not a field: every read builds new row objects, so a caller that edits the
		/// result cannot alter later identities.
		/// </summary>
		public static Matrix3d Identity => new Matrix3d(new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));

		/// <summary>
		/// All-zero matrix whose rows are three distinct objects.
		/// </summary>
		public Matrix3d() : this(new Vector3d(), new Vector3d(), new Vector3d())
		{
		}

		/// <summary>
		/// Keeps the given row references, so later changes to those Vector3d objects show up in
		/// this matrix and in any other holder of them.
		/// </summary>
		public Matrix3d(Vector3d _row0, Vector3d _row1, Vector3d _row2)
		{
			Row0 = _row0;
			Row1 = _row1;
			Row2 = _row2;
		}

		/// <summary>
		/// Deep copy: each row is copied into a new Vector3d.
		/// </summary>
		public Matrix3d(Matrix3d _other) : this(new Vector3d(_other.Row0), new Vector3d(_other.Row1), new Vector3d(_other.Row2))
		{
		}

		public static bool operator ==(Matrix3d _a, Matrix3d _b)
		{
			// Same reference, including two nulls, counts as equal before any row is read.
			if (ReferenceEquals(_a, _b)) return true;
			if (_a is null || _b is null) return false;
			return Same(_a.Row0, _b.Row0) && Same(_a.Row1, _b.Row1) && Same(_a.Row2, _b.Row2);
		}

		public static bool operator !=(Matrix3d _a, Matrix3d _b) => !(_a == _b);

		/// <summary>
		/// Exact double comparison; a null row throws.
		/// </summary>
		private static bool Same(Vector3d _a, Vector3d _b) => _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z;

		public override bool Equals(object _obj) => _obj is Matrix3d m && this == m;
		/// <summary>
		/// Only the X and Y of each row feed the hash; Z is left out, which still keeps equal
		/// matrices on equal hashes.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(Row0.X, Row0.Y, Row1.X, Row1.Y, Row2.X, Row2.Y);
		/// <summary>
		/// Rows are joined by single spaces, e.g. "(1, 0, 0) (0, 1, 0) (0, 0, 1)".
		/// </summary>
		public override string ToString() => Row0 + " " + Row1 + " " + Row2;
	}
}
