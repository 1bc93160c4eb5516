/*
 * Pairs a text span with a colour rule name; the offset-and-length constructor builds its Span
 * with a line feed length of zero.
 */
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.TextEditor2;

[System.Diagnostics.DebuggerDisplay("{Span.Start} -> {Span.End} - {Rule}")]
public sealed class ColourSpan
{
	public ColourSpan(Span span, string rule)
	{
		Span = span;
		Rule = rule;
	}

	public ColourSpan(int _start, int _length, string rule)
	{
		Span = new Span(_start, _length, 0);
		Rule = rule;
	}

	public Span Span { get; }

	public string Rule { get; }
}
