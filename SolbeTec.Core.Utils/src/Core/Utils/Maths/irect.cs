using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// An axis aligned rectangle in ints (pixels); a class, so "no area" is null.
	/// Kept as its four edges like rect.
	/// </summary>
	public class irect : IEquatable<irect>
	{
		private int m_left;
		private int m_top;
		private int m_right;
		private int m_bottom;

		public irect()
		{
		}

		public irect(irect _other)
		{
			m_left = _other.m_left;
			m_top = _other.m_top;
			m_right = _other.m_right;
			m_bottom = _other.m_bottom;
		}

		public irect(ipoint _position, ipoint _size) : this(_position.x, _position.y, _size.x, _size.y)
		{
		}

		/// <summary>
		/// From position and size.
		/// </summary>
		public irect(int _x, int _y, int _w, int _h) : this(_x, _y, _w, _h, true)
		{
		}

		/// <summary>
		/// From position and size when _widthHeight is true, else from the edges.
		/// </summary>
		public irect(int _x, int _y, int _wOrRight, int _hOrBottom, bool _widthHeight)
		{
			m_left = _x;
			m_top = _y;
			m_right = _widthHeight ? _x + _wOrRight : _wOrRight;
			m_bottom = _widthHeight ? _y + _hOrBottom : _hOrBottom;
		}

		public int x
		{
			get => m_left;
			set { m_right += value - m_left; m_left = value; }
		}

		public int y
		{
			get => m_top;
			set { m_bottom += value - m_top; m_top = value; }
		}

		public int w
		{
			get => m_right - m_left;
			set => m_right = m_left + value;
		}

		public int h
		{
			get => m_bottom - m_top;
			set => m_bottom = m_top + value;
		}

		public int left { get => m_left; set => m_left = value; }
		public int top { get => m_top; set => m_top = value; }
		public int right { get => m_right; set => m_right = value; }
		public int bottom { get => m_bottom; set => m_bottom = value; }

		public int area => w * h;

		public ipoint Centre() => new ipoint((m_left + m_right) / 2, (m_top + m_bottom) / 2);

		public irect Clone() => new irect(this);

		public bool Contains(int _x, int _y) => _x >= m_left && _x < m_right && _y >= m_top && _y < m_bottom;

		public bool Contains(ipoint _p) => Contains(_p.x, _p.y);

		/// <summary>
		/// The smallest irect holding both; a null side gives the other.
		/// </summary>
		public static irect MergeRects(irect _a, irect _b)
		{
			if (_a == null) return _b?.Clone();
			if (_b == null) return _a.Clone();
			return new irect(Math.Min(_a.m_left, _b.m_left), Math.Min(_a.m_top, _b.m_top), Math.Max(_a.m_right, _b.m_right), Math.Max(_a.m_bottom, _b.m_bottom), false);
		}

		/// <summary>
		/// The smallest irect holding them all, or null for none.
		/// </summary>
		public static irect MergeRects(IEnumerable<irect> _rects)
		{
			irect result = null;
			foreach (irect r in _rects)
				result = MergeRects(result, r);
			return result;
		}

		public static bool operator ==(irect _a, irect _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (_a is null || _b is null) return false;
			return _a.m_left == _b.m_left && _a.m_top == _b.m_top && _a.m_right == _b.m_right && _a.m_bottom == _b.m_bottom;
		}

		public static bool operator !=(irect _a, irect _b) => !(_a == _b);

		public static explicit operator rect(irect _r) => _r == null ? null : new rect(_r);

		public bool Equals(irect _other) => this == _other;
		public override bool Equals(object _obj) => _obj is irect r && this == r;
		public override int GetHashCode() => HashCode.Combine(m_left, m_top, m_right, m_bottom);
		public override string ToString() => x + "," + y + "," + w + "," + h;
	}
}
