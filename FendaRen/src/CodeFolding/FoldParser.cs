/*
 * Finds #region/#endregion pairs by checking each line's keyword colour spans, so lines without
 * LineData are skipped. A stack pairs each #endregion with the latest open #region, which gives
 * nested regions. An #endregion with nothing open is ignored, and a #region left open is not
 * returned. Results come out in end-line order with inner regions first.
 */
using System;
using System.Collections.Generic;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Input;
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
  internal class FoldParser
  {
    public static List<CodeDefinition.RegionDef> CalculateFoldRegions(ITextBuffer _textBuffer)
    {
      var regionStack = new Stack<CodeDefinition.RegionDef>();
      var tagLines = new List<CodeDefinition.RegionDef>();

      var sn = _textBuffer.CurrentSnapshot;
      for(int ln = 0; ln < sn.LineCount; ++ln)
      {
        var sl = sn.GetLine(ln);
        string text = sl.GetText();
        LineData ld = sl.UserData as LineData;
        if (ld != null)
        {
          foreach (var cs in ld.colourSpans)
          {
            var cspan = cs;
            if (cspan.type == eColourType.Keyword)
            {
              int tokenStartX = cspan.span.Start;
              if (ColourCoding.MatchStringAt(text, tokenStartX, "#region"))
              {
                // The name is everything after the directive, with trailing whitespace cut; e.g.
                // "#region Setup  " gives " Setup".
                string regionName = text.Substring(tokenStartX + "#region".Length).TrimEnd();
                regionStack.Push(new CodeDefinition.RegionDef(regionName, ln, -1));
                // Only the first directive span on a line is used.
                break;
              }
              else if (ColourCoding.MatchStringAt(text, tokenStartX, "#endregion") && regionStack.Count > 0)
              {
                CodeDefinition.RegionDef val = regionStack.Pop();
                val.EndLine = ln;
                tagLines.Add(val);
                break;
              }
            }
          }
        }
      }

      return tagLines;
    }
  }
}
