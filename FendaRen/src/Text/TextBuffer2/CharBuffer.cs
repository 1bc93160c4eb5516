/*
 * Holds characters in one growable array that pieces refer to by offset; text is only appended, so
 * earlier offsets stay valid when the array grows.
 */
using System;

namespace FendaRen.Text.TextBuffer2
{
	public class CharBuffer
	{
		private char[] m_buffer;
		private int m_size;
		private int m_position;

		/// <summary>
		/// The copy fills the array exactly and the write position sits at its end, so the first
		/// Append grows it.
		/// </summary>
		public CharBuffer(string _source)
		{
			m_buffer = new char[_source.Length];
			_source.CopyTo(0, m_buffer, 0, _source.Length);
			m_size = _source.Length;
			m_position = m_size;
		}

		public CharBuffer()
		{
			m_buffer = new char[4096];
			m_size = m_buffer.Length;
			m_position = 0;
		}

		public Piece Append(string _text)
		{
			var newpos = m_position + _text.Length;
			if (newpos > m_size)
			{
				Resize(newpos);
			}
			var index = m_position;
			var count = _text.Length;
			_text.CopyTo(0, m_buffer, index, count);
			m_position += count;
			return new Piece(this, new Span(index, count, 0));
		}

		public string GetSpan(int _start, int _length)
		{
			return new string(m_buffer, _start, _length);
		}

		private void Resize(int _size)
		{
			var currsize = m_size;
			var oldbuffer = m_buffer;
			if (m_size == 0)
			{
				m_size = 1;
			}
			// Doubles until the requested end fits: size 4096 needing 5000 becomes 8192; a size of
			// 0 starts from 1 so doubling can progress.
			while (m_size < _size)
			{
				m_size = m_size * 2;
			}
			m_buffer = new char[m_size];
			Array.Copy(oldbuffer, m_buffer, currsize);
		}
	}
}
