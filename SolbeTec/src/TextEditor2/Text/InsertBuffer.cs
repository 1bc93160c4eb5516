using System;

namespace SolbeTec.TextEditor2.Text;

/// <summary>
/// A buffer for storing inserted text before adding to the main buffer.
/// </summary>
internal class InsertBuffer
{
	public InsertBuffer()
	{
		m_buffer = new char[kDefaultBufferSize];
		m_maxSize = kDefaultBufferSize;
		m_size = 0;
		m_insertPos = new TextPos(-1, -1);
	}

	public bool IsEmpty()
	{
		return (m_size == 0);
	}

	public int Length
	{
		get { return m_size; }
	}

	public CursorPosition GetEndPosition(TextBuffer buffer)
	{
		int line = m_insertPos.Line;
		int column = m_insertPos.Column + Length;
		return new CursorPosition(line, column, buffer);
	}

	/// <summary>
	/// Returns false when the text does not fit or does not follow straight on from the buffered
	/// text. The caller must then flush and insert some other way.
	/// </summary>
	public bool Append(string _text, TextPos _pos)
	{
		//
		// Buffer can only be used if text to be inserted is contiguous and can fit into buffer
		//
		if (m_size + _text.Length <= m_maxSize)
		{
			bool bContiguous = false;
			if (m_size == 0)
			{
				// An empty buffer takes its insert position from the first append.
				m_insertPos = _pos;
				bContiguous = true;
			}
			else if ((_pos.Line == m_insertPos.Line) && (_pos.Column == (m_insertPos.Column + m_size)))
			{
				bContiguous = true;
			}

			if (bContiguous)
			{
				// Copy text into buffer
				_text.CopyTo(0, m_buffer, m_size, _text.Length);
				m_size = m_size + _text.Length;
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Turns the buffered text into one insert op and empties the buffer. m_insertPos is kept until
	/// the next first append replaces it.
	/// </summary>
	public TextEditOp Flush()
	{
		// Create the text edit operation to insert this text into the buffer
		//
		string text = new string(m_buffer, 0, m_size);
		TextInsertOp editOp = new TextInsertOp(
			false, m_insertPos.Line, m_insertPos.Column,
			m_insertPos.Line, m_insertPos.Column + text.Length, false, text);

		m_size = 0;
		return editOp;
	}

	
	/// <summary>
	/// The buffer never grows, so an append that would exceed 10 characters is refused.
	/// </summary>
	private const int kDefaultBufferSize = 10;
	
	private char[] m_buffer;
	private int m_maxSize;
	private int m_size;

	private TextPos m_insertPos;
}
