/*
 * Lets an edit operation report the span it covers as two text positions.
 */
namespace FendaRen.Text
{
	public interface IEditOpArgs
	{
		public void GetRange(out TextPos _p0, out TextPos _p1);
	}
}
