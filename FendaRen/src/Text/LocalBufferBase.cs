/*
 * Small data types for text tracking: a changed-line range with its line-count delta, where
 * LineFrom -1 means no change, arguments for deleted lines, a fold marker per line, and a splitter
 * that turns text into line spans.
 */
using System;
using System.Collections.Generic;

#pragma warning disable CS0282

namespace FendaRen.Text;

public class TextChangeInfo
{
    public int LineFrom = -1;
    public int LineTo = -1;
    public int LineDelta;

    public bool Changed()
    {
        return LineFrom >= 0;
    }
}

/// <summary>
/// Track Lines Deleted
/// </summary>
public class LinesDeletedArgs
{
    public int LineFrom;
    public ITextSnapshotLine[] LinesDeleted;

    public LinesDeletedArgs(int _lineFrom, ITextSnapshotLine[] _linesDeleted)
    {
        LineFrom = _lineFrom;
        LinesDeleted = _linesDeleted;
    }
}

public class FoldInfo
{
    public int Id;
    public bool RegionStart;

    public FoldInfo(int _id, bool _regionStart)
    {
        Id = _id;
        RegionStart = _regionStart;
    }
}

public class LineParser
{
    /// <summary>
    /// Each \n, \r, \r\n or \n\r ends a line; the span holds the line's start, its length without
    /// the terminator and the terminator's length. Example: "ab\r\ncd" gives (0,2,2) and (4,2,0);
    /// text ending in a terminator gets an extra zero-length span for the empty last line.
    /// </summary>
    public static IReadOnlyList<Span> GetLineSpans(string _text)
    {
        if (string.IsNullOrEmpty(_text))
            return Array.Empty<Span>();

        List<Span> linePositions = new List<Span>(4);

        int documentLength = _text.Length;

        int idx = 0;
        int lastPos = 0;
        while (idx < documentLength) {
            char ch = _text[idx];
            if (ch == '\n' || ch == '\r') {
                int lineLength = idx++;
                if (idx < documentLength && ((ch == '\n' && _text[idx] == '\r') || (ch == '\r' && _text[idx] == '\n')))
                    ++idx;

                linePositions.Add(new Span(lastPos, lineLength - lastPos, idx - lineLength));

                lastPos = idx;
                if (idx == documentLength)
                    linePositions.Add(new Span(0, 0, 0));
            }
            else
                ++idx;
        }

        if (lastPos < idx && idx - lastPos > 0)
            linePositions.Add(new Span(lastPos, idx - lastPos, 0));

        return linePositions;
    }
}
