/*
 * Holds an edited line range; a LineFrom of -1 means no change.
 */
namespace SolbeTec.TextEditor2.Text;

public class TextChangeInfo
{
	public bool Changed()
	{
		return (LineFrom >= 0);
	}

	public int LineFrom = -1;

	public int LineTo = -1;

	public int LineDelta;
}
