/*
 * A Piece is a start and length range over a CharBuffer; splitting makes new ranges over the same
 * characters without copying text.
 */
using System;

namespace FendaRen.Text.TextBuffer2
{
	public class Piece
	{
		private CharBuffer m_source;
		private Span m_span;

		public int Start => m_span.Start;

		public int Length => m_span.Length;

		public int End => m_span.End;

		public Piece(CharBuffer _source, Span _span)
		{
			m_source = _source;
			m_span = _span;
		}

		public string GetText()
		{
			return m_source.GetSpan(m_span.Start, m_span.Length);
		}

		/// <summary>
		/// Returns the first _pos characters: null when that is empty and this piece itself when it
		/// is the whole range.
		/// </summary>
		public Piece SplitLeft(int _pos)
		{
			if (_pos == 0)
			{
				return null;
			}
			if (_pos == Length)
			{
				return this;
			}
			return new Piece(m_source, new Span(Start, _pos, 0));
		}

		public Piece SplitRight(int _pos)
		{
			if (_pos == 0)
			{
				return this;
			}
			if (_pos == Length)
			{
				return null;
			}
			// Example: Start 10, Length 6, _pos 2 gives Start 12, Length 4.
			return new Piece(m_source, new Span(Start + _pos, Length - _pos, 0));
		}

		public Piece[] Split(int _pos)
		{
			// Index 0 is the left part and index 1 the right; an empty side is null, matching
			// SplitLeft and SplitRight.
			var pieces = new Piece[2];
			if (_pos == 0)
			{
				pieces[0] = null;
				pieces[1] = this;
			}
			else if (_pos == Length)
			{
				pieces[0] = this;
				pieces[1] = null;
			}
			else
			{
				pieces[0] = new Piece(m_source, new Span(Start, _pos, Environment.NewLine.Length));
				pieces[1] = new Piece(m_source, new Span(Start + _pos, Length - _pos, Environment.NewLine.Length));
			}
			return pieces;
		}
	}
}
