/*
 * Line and column pair whose ToString form "line:column" the string constructor reads back.
 */
using System;

namespace FendaRen.Text;

public struct TextPos
{
    public int Line;
    public int Column;

    public TextPos(int _line, int _col)
    {
        Line = _line;
        Column = _col;
    }

    /// <summary>
    /// Without a colon the position is 0:0; parts after the second are ignored, and non-numeric
    /// parts make int.Parse throw.
    /// </summary>
    public TextPos(string _value)
    {
        string[] parts = _value.Split(':', StringSplitOptions.None);
        if (parts.Length > 1) {
            Line = int.Parse(parts[0]);
            Column = int.Parse(parts[1]);
            return;
        }

        Line = 0;
        Column = 0;
    }

    public override string ToString()
    {
        return Line.ToString() + ":" + Column.ToString();
    }
}
