using System;
using System.Globalization;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// An axis aligned rectangle in floats; a class, so "no area" is null.
	/// Kept as its four edges: moving x or y keeps the size, moving left, top, right or bottom
	/// moves only that edge.
	/// </summary>
	public class rect : IEquatable<rect>
	{
		private float m_left;
		private float m_top;
		private float m_right;
		private float m_bottom;

		/// <summary>
		/// Set on rects that are already in screen space, so they are not transformed again.
		/// </summary>
		public bool IsScreenSpaceHack { get; set; }

		public rect()
		{
		}

		public rect(rect _other)
		{
			m_left = _other.m_left;
			m_top = _other.m_top;
			m_right = _other.m_right;
			m_bottom = _other.m_bottom;
			IsScreenSpaceHack = _other.IsScreenSpaceHack;
		}

		public rect(irect _other) : this(_other.x, _other.y, _other.w, _other.h)
		{
		}

		public rect(point _position, point _size) : this(_position.x, _position.y, _size.x, _size.y)
		{
		}

		/// <summary>
		/// From position and size.
		/// </summary>
		public rect(float _x, float _y, float _w, float _h) : this(_x, _y, _w, _h, true)
		{
		}

		/// <summary>
		/// From position and size when _widthHeight is true, else from the left, top, right and
		/// bottom edges.
		/// </summary>
		public rect(float _x, float _y, float _wOrRight, float _hOrBottom, bool _widthHeight)
		{
			m_left = _x;
			m_top = _y;
			m_right = _widthHeight ? _x + _wOrRight : _wOrRight;
			m_bottom = _widthHeight ? _y + _hOrBottom : _hOrBottom;
		}

		/// <summary>
		/// From position and size; zero-sized rects are always kept (Union takes them in), which
		/// callers state with includeZeroDimensions.
		/// </summary>
		public rect(float _x, float _y, float _w, float _h, bool _widthHeight = true, bool includeZeroDimensions = true) : this(_x, _y, _w, _h, _widthHeight)
		{
		}

		public float x
		{
			get => m_left;
			set { m_right += value - m_left; m_left = value; }
		}

		public float y
		{
			get => m_top;
			set { m_bottom += value - m_top; m_top = value; }
		}

		public float w
		{
			get => m_right - m_left;
			set => m_right = m_left + value;
		}

		public float h
		{
			get => m_bottom - m_top;
			set => m_bottom = m_top + value;
		}

		public float left { get => m_left; set => m_left = value; }
		public float top { get => m_top; set => m_top = value; }
		public float right { get => m_right; set => m_right = value; }
		public float bottom { get => m_bottom; set => m_bottom = value; }

		public float CentreH => (m_left + m_right) * 0.5f;
		public float CentreV => (m_top + m_bottom) * 0.5f;
		public float LongestSide => Math.Max(w, h);

		public point position => new point(m_left, m_top);
		public point dimension => new point(w, h);

		public bool IsEmpty => w <= 0 || h <= 0;

		/// <summary>The area, w * h.</summary>
		public float surface => w * h;

		public point Centre() => new point(CentreH, CentreV);

		public void Centre(out float _x, out float _y)
		{
			_x = CentreH;
			_y = CentreV;
		}

		public rect Clone() => new rect(this);

		/// <summary>
		/// Inside includes the left and top edges, not the right and bottom ones.
		/// </summary>
		public bool Contains(float _x, float _y) => _x >= m_left && _x < m_right && _y >= m_top && _y < m_bottom;

		public bool Contains(point _p) => Contains(_p.x, _p.y);

		public bool Contains(rect _r) => _r.m_left >= m_left && _r.m_right <= m_right && _r.m_top >= m_top && _r.m_bottom <= m_bottom;

		public bool Overlaps(rect _r)
		{
			if (_r == null) return false;
			return _r.m_left < m_right && _r.m_right > m_left && _r.m_top < m_bottom && _r.m_bottom > m_top;
		}

		/// <summary>
		/// A copy grown by the margin on every side (shrunk when negative).
		/// </summary>
		public rect Extrude(float _margin) => new rect(m_left - _margin, m_top - _margin, m_right + _margin, m_bottom + _margin, false);

		/// <summary>
		/// Snaps the edges to whole numbers, outwards.
		/// </summary>
		public rect Floor()
		{
			m_left = MathF.Floor(m_left);
			m_top = MathF.Floor(m_top);
			m_right = MathF.Ceiling(m_right);
			m_bottom = MathF.Ceiling(m_bottom);
			return this;
		}

		/// <summary>
		/// A rect of the given size centred in this one.
		/// </summary>
		public rect GetCentredChildRect(int _w, int _h) => new rect(CentreH - _w * 0.5f, CentreV - _h * 0.5f, _w, _h);

		/// <summary>
		/// The smallest rect holding both; a null side gives the other.
		/// </summary>
		public static rect Union(rect _a, rect _b)
		{
			if (_a == null) return _b?.Clone();
			if (_b == null) return _a.Clone();
			return new rect(Math.Min(_a.m_left, _b.m_left), Math.Min(_a.m_top, _b.m_top), Math.Max(_a.m_right, _b.m_right), Math.Max(_a.m_bottom, _b.m_bottom), false);
		}

		/// <summary>
		/// Moved by the offset.
		/// </summary>
		public static rect operator +(rect _r, point _offset) => new rect(_r.m_left + _offset.x, _r.m_top + _offset.y, _r.m_right + _offset.x, _r.m_bottom + _offset.y, false);

		public static bool operator ==(rect _a, rect _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (_a is null || _b is null) return false;
			return _a.m_left == _b.m_left && _a.m_top == _b.m_top && _a.m_right == _b.m_right && _a.m_bottom == _b.m_bottom;
		}

		public static bool operator !=(rect _a, rect _b) => !(_a == _b);

		public bool Equals(rect _other) => this == _other;
		public override bool Equals(object _obj) => _obj is rect r && this == r;
		public override int GetHashCode() => HashCode.Combine(m_left, m_top, m_right, m_bottom);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", x, y, w, h);
	}
}
