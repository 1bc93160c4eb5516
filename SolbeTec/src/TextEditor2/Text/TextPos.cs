/*
 * Small value types for text positions. Span and LineSpan derive End as Start plus Length, so
 * start 4 and length 3 give End 7. TextPos holds a line and column.
 */
using System;

namespace SolbeTec.TextEditor2.Text;

public readonly struct Span(int start, int length, int lineFeedLength)
{
	public int Start { get; } = start;

	public int Length { get; } = length;

	public int LineFeedLength { get; } = lineFeedLength;

	public int End => Start + Length;
}

public readonly struct LineSpan(int line, int start, int length)
{
	public int Line { get; } = line;

	public int Start { get; } = start;

	public int Length { get; } = length;

	public int End => Start + Length;
}

public struct TextPos
{
	public int Line { get; }

	public int Column { get; }

	public TextPos(int _line, int _col)
	{
		this.Line = _line;
		this.Column = _col;
	}

	/// <summary>
	/// Formats as line:column, for example 3:7.
	/// </summary>
	public override string ToString() => Line + ":" + Column;
}
