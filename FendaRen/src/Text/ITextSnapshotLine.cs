/*
 * One line of a snapshot: its text and length, plus per-line user data, a read-only flag, fold
 * info and the length of its line feed.
 */
namespace FendaRen.Text
{
	public interface ITextSnapshotLine
	{
		public string GetText();

		public int Length { get; }

		public object UserData { get; set; }

		public bool ReadOnly { get; set; }
		public FoldInfo FoldInfo { get; set; }
		public int LineFeedLength { get; }
	}
}
