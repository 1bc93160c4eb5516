/*
 * Read-only view of the buffer's text as numbered lines, with a link back to the owning buffer.
 */
using System.Collections.Generic;

namespace FendaRen.Text
{
	public interface ITextSnapshot
	{
		public int Length { get; }
		public int LineCount { get; }
		public ITextBuffer TextBuffer { get; }
		public IEnumerable<ITextSnapshotLine> Lines { get; }

		public ITextSnapshotLine GetLine(int line);

		public int GetLineNumber(ITextSnapshotLine _lineObj);

		/// <summary>
		/// Overload that takes an estimated line number along with the line object.
		/// </summary>
		public int GetLineNumber(ITextSnapshotLine _lineObj, int _lineNumEstimate);

		public string GetText();
	}
}
