/*
 * Holds a 4x4 float transform as four row vectors and builds, combines, inverts and takes apart
 * such transforms. The factory methods make single translation, scale, Z-rotation and view
 * matrices, and BuildMatrix chains them with the parent matrix into one item matrix. Invert solves
 * by Gauss-Jordan elimination, and the Extract methods read translation, scale and rotation back
 * out of the rows.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A 4x4 matrix of floats kept as four rows. Points are row vectors multiplied on the left
	/// (p * M), so translation sits in the last row and A * B applies A first, then B.
	/// </summary>
	public struct Matrix4 : IEquatable<Matrix4>
	{
		public Vector4 Row0;
		public Vector4 Row1;
		public Vector4 Row2;
		public Vector4 Row3;

		public static readonly Matrix4 Identity = new Matrix4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));

		public Matrix4(Vector4 _row0, Vector4 _row1, Vector4 _row2, Vector4 _row3)
		{
			Row0 = _row0;
			Row1 = _row1;
			Row2 = _row2;
			Row3 = _row3;
		}

		public Matrix4(Matrix4 _other) : this(_other.Row0, _other.Row1, _other.Row2, _other.Row3)
		{
		}

		public Matrix4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
		{
			Row0 = new Vector4(m00, m01, m02, m03);
			Row1 = new Vector4(m10, m11, m12, m13);
			Row2 = new Vector4(m20, m21, m22, m23);
			Row3 = new Vector4(m30, m31, m32, m33);
		}

		/// <summary>
		/// The M names give row then column, counting from one, so M23 is Row1.Z and M41 to M43
		/// hold the translation.
		/// </summary>
		public float M11 { get => Row0.X; set => Row0.X = value; }
		public float M12 { get => Row0.Y; set => Row0.Y = value; }
		public float M13 { get => Row0.Z; set => Row0.Z = value; }
		public float M14 { get => Row0.W; set => Row0.W = value; }
		public float M21 { get => Row1.X; set => Row1.X = value; }
		public float M22 { get => Row1.Y; set => Row1.Y = value; }
		public float M23 { get => Row1.Z; set => Row1.Z = value; }
		public float M24 { get => Row1.W; set => Row1.W = value; }
		public float M31 { get => Row2.X; set => Row2.X = value; }
		public float M32 { get => Row2.Y; set => Row2.Y = value; }
		public float M33 { get => Row2.Z; set => Row2.Z = value; }
		public float M34 { get => Row2.W; set => Row2.W = value; }
		public float M41 { get => Row3.X; set => Row3.X = value; }
		public float M42 { get => Row3.Y; set => Row3.Y = value; }
		public float M43 { get => Row3.Z; set => Row3.Z = value; }
		public float M44 { get => Row3.W; set => Row3.W = value; }

		/// <summary>
		/// The sixteen values row by row.
		/// </summary>
		public List<float> AsList => new List<float> { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };

		public Matrix4 Clone() => this;

		public static Matrix4 CreateTranslation(float _x, float _y, float _z)
		{
			Matrix4 m = Identity;
			// The translation goes into the first three entries of the last row and W stays 1; for
			// example (2,3,0) moves the point (1,1,0,1) to Row0 + Row1 + Row3 = (3,4,0,1).
			m.Row3 = new Vector4(_x, _y, _z, 1);
			return m;
		}

		public static Matrix4 CreateScale(float _x, float _y, float _z)
		{
			Matrix4 m = Identity;
			m.Row0.X = _x;
			m.Row1.Y = _y;
			m.Row2.Z = _z;
			return m;
		}

		/// <summary>
		/// Rotation about Z by the angle in radians.
		/// </summary>
		public static Matrix4 CreateRotationZ(float _angle)
		{
			// A point on the x axis, (1,0), comes out as (c, s), so an angle of pi/2 carries the x
			// axis onto the y axis.
			float c = MathF.Cos(_angle), s = MathF.Sin(_angle);
			Matrix4 m = Identity;
			m.Row0 = new Vector4(c, s, 0, 0);
			m.Row1 = new Vector4(-s, c, 0, 0);
			return m;
		}

		/// <summary>
		/// The local matrix of an item: origin moved to 0, scaled, rotated (degrees, anticlockwise on
		/// screen), moved to its position, then the parent matrix.
		/// </summary>
		public static Matrix4 BuildMatrix(Matrix4 _parent, float _originX, float _originY, float _scaleX, float _scaleY, float _rotation, float _x, float _y)
		{
			// The origin is moved to zero before scaling, so scaling happens about the origin:
			// with origin (10,0) and scale 2, the point (12,0) becomes (2,0), then (4,0).
			Matrix4 m = CreateTranslation(-_originX, -_originY, 0) * CreateScale(_scaleX, _scaleY, 1);
			if (_rotation != 0)
				m = m * CreateRotationZ(MathHelper.DegreesToRadians(-_rotation));
			// The parent matrix comes last, so the item's own transform is applied first and its
			// result is then placed within the parent.
			return m * CreateTranslation(_x, _y, 0) * _parent;
		}

		public static Matrix4 LookAt(Vector3 _eye, Vector3 _target, Vector3 _up)
		{
			// The z axis points from the target back to the eye, and the two cross products build
			// x and y at right angles to it. The last row holds minus the dot products with the
			// eye, which moves the eye to zero.
			Vector3 z = Vector3.Normalize(_eye - _target);
			Vector3 x = Vector3.Normalize(Vector3.Cross(_up, z));
			Vector3 y = Vector3.Normalize(Vector3.Cross(z, x));
			return new Matrix4(
				x.X, y.X, z.X, 0,
				x.Y, y.Y, z.Y, 0,
				x.Z, y.Z, z.Z, 0,
				-Vector3.Dot(x, _eye), -Vector3.Dot(y, _eye), -Vector3.Dot(z, _eye), 1);
		}

		public static Matrix4 Mult(Matrix4 _left, Matrix4 _right)
		{
			Mult(in _left, in _right, out Matrix4 result);
			return result;
		}

		public static void Mult(in Matrix4 _left, in Matrix4 _right, out Matrix4 _result)
		{
			// Each result row is the matching left row multiplied through the whole right matrix,
			// which is how row-vector transforms chain.
			_result = new Matrix4(_left.Row0 * _right, _left.Row1 * _right, _left.Row2 * _right, _left.Row3 * _right);
		}

		public static Matrix4 operator *(Matrix4 _left, Matrix4 _right) => Mult(_left, _right);

		/// <summary>
		/// The inverse; a matrix that cannot be inverted throws InvalidOperationException.
		/// </summary>
		public static Matrix4 Invert(Matrix4 _m)
		{
			// The code keeps an identity matrix beside a copy of the input and applies every row
			// step to both. Once the copy has become the identity, inv holds the inverse.
			float[,] a = { { _m.M11, _m.M12, _m.M13, _m.M14 }, { _m.M21, _m.M22, _m.M23, _m.M24 }, { _m.M31, _m.M32, _m.M33, _m.M34 }, { _m.M41, _m.M42, _m.M43, _m.M44 } };
			float[,] inv = { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
			for (int col = 0; col < 4; col++)
			{
				// Takes the row with the largest absolute value in this column as the pivot. A
				// pivot of exactly zero means the whole rest of the column is zero.
				int pivot = col;
				for (int r = col + 1; r < 4; r++)
					if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
				if (a[pivot, col] == 0)
					throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
				// Swaps whole rows in both arrays, so inv goes through the same steps as a.
				for (int k = 0; k < 4; k++)
				{
					(a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
					(inv[col, k], inv[pivot, k]) = (inv[pivot, k], inv[col, k]);
				}
				// Divides the pivot row by its pivot, which makes the diagonal entry 1.
				float d = a[col, col];
				for (int k = 0; k < 4; k++)
				{
					a[col, k] /= d;
					inv[col, k] /= d;
				}
				// Clears this column from every other row, above the pivot as well as below, so no
				// back-substitution pass is needed.
				for (int r = 0; r < 4; r++)
				{
					if (r == col) continue;
					float f = a[r, col];
					if (f == 0) continue;
					for (int k = 0; k < 4; k++)
					{
						a[r, k] -= f * a[col, k];
						inv[r, k] -= f * inv[col, k];
					}
				}
			}
			return new Matrix4(inv[0, 0], inv[0, 1], inv[0, 2], inv[0, 3], inv[1, 0], inv[1, 1], inv[1, 2], inv[1, 3], inv[2, 0], inv[2, 1], inv[2, 2], inv[2, 3], inv[3, 0], inv[3, 1], inv[3, 2], inv[3, 3]);
		}

		/// <summary>
		/// Inverts this matrix in place.
		/// </summary>
		public void Invert() => this = Invert(this);

		public Matrix4 Inverted() => Invert(this);

		/// <summary>
		/// A copy without the translation.
		/// </summary>
		public Matrix4 ClearTranslation()
		{
			Matrix4 m = this;
			// Keeps Row3.W while zeroing the three translation entries.
			m.Row3 = new Vector4(0, 0, 0, m.Row3.W);
			return m;
		}

		public Vector3 ExtractTranslation() => Row3.Xyz;

		/// <summary>
		/// Whether the x and y axes are no longer at right angles (a skew was applied).
		/// </summary>
		public bool Skewed() => Math.Abs(Row0.X * Row1.X + Row0.Y * Row1.Y + Row0.Z * Row1.Z) > 0.0001f;

		/// <summary>
		/// The length of each row's xyz is the scale along that axis; CreateScale(2,3,1) gives
		/// (2,3,1), and a rotation leaves the row lengths unchanged.
		/// </summary>
		public Vector3 ExtractScale() => new Vector3(Row0.Xyz.Length, Row1.Xyz.Length, Row2.Xyz.Length);

		/// <summary>
		/// The rotation part as a quaternion; with _rowNormalise the scale is taken out first.
		/// </summary>
		public Quaternion ExtractRotation(bool _rowNormalise = true)
		{
			Vector3 r0 = Row0.Xyz, r1 = Row1.Xyz, r2 = Row2.Xyz;
			if (_rowNormalise)
			{
				// Makes each row unit length, so the scale does not distort the elements read
				// below.
				r0.Normalize();
				r1.Normalize();
				r2.Normalize();
			}

			// The rows hold the transposed rotation matrix R (R[i,j] = row j, component i).
			Quaternion q = new Quaternion();
			float trace = r0.X + r1.Y + r2.Z;
			// Each branch divides by the largest of the trace and the diagonal terms, so s stays
			// well above zero. For example, the identity has a trace of 3, so s is 4, W is 1 and
			// X, Y and Z are 0.
			if (trace > 0)
			{
				float s = MathF.Sqrt(trace + 1.0f) * 2;
				q.W = 0.25f * s;
				q.X = (r1.Z - r2.Y) / s;
				q.Y = (r2.X - r0.Z) / s;
				q.Z = (r0.Y - r1.X) / s;
			}
			else if (r0.X > r1.Y && r0.X > r2.Z)
			{
				float s = MathF.Sqrt(1.0f + r0.X - r1.Y - r2.Z) * 2;
				q.W = (r1.Z - r2.Y) / s;
				q.X = 0.25f * s;
				q.Y = (r1.X + r0.Y) / s;
				q.Z = (r2.X + r0.Z) / s;
			}
			else if (r1.Y > r2.Z)
			{
				float s = MathF.Sqrt(1.0f + r1.Y - r0.X - r2.Z) * 2;
				q.W = (r2.X - r0.Z) / s;
				q.X = (r1.X + r0.Y) / s;
				q.Y = 0.25f * s;
				q.Z = (r2.Y + r1.Z) / s;
			}
			else
			{
				float s = MathF.Sqrt(1.0f + r2.Z - r0.X - r1.Y) * 2;
				q.W = (r0.Y - r1.X) / s;
				q.X = (r2.X + r0.Z) / s;
				q.Y = (r2.Y + r1.Z) / s;
				q.Z = 0.25f * s;
			}
			// Scales the result back to unit length.
			q.Normalize();
			return q;
		}

		/// <summary>
		/// Compares the rows exactly, with no tolerance.
		/// </summary>
		public static bool operator ==(Matrix4 _a, Matrix4 _b) => _a.Row0 == _b.Row0 && _a.Row1 == _b.Row1 && _a.Row2 == _b.Row2 && _a.Row3 == _b.Row3;
		public static bool operator !=(Matrix4 _a, Matrix4 _b) => !(_a == _b);

		public bool Equals(Matrix4 _other) => this == _other;
		public override bool Equals(object _obj) => _obj is Matrix4 m && this == m;
		/// <summary>
		/// Hashes the same four rows that == compares, so matrices that compare equal also hash
		/// equal.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(Row0, Row1, Row2, Row3);
		public override string ToString() => Row0 + "\n" + Row1 + "\n" + Row2 + "\n" + Row3;
	}
}
