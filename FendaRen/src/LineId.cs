namespace FendaRen
{
    /// <summary>
    /// A tracked line (a breakpoint): its line number and the id its owner gave it.
    /// </summary>
    public class LineId
    {
        public int LineNum;
        public int Id;

        public LineId(int _lineNum, int _id)
        {
            LineNum = _lineNum;
            Id = _id;
        }
    }
}
