/*
 * Maps editor shortcuts to formatting and commenting actions on the document's lines. The shortcut
 * modifier is Meta when the platform's OS type equals 1, and Control otherwise. Ctrl+P starts a
 * document format, Ctrl+K comments and Ctrl+Shift+K uncomments. Commenting wraps an active
 * selection in block markers, or puts a line marker on the cursor's line, inserting after any
 * leading spaces and tabs. Uncommenting strips at most one marker from each selected or current
 * line.
 */
using System;
using System.Threading.Tasks;
using Core.CoreOS.Input;
using SolbeTec.Core.CodeEditing;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2.Text;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

public sealed class CodeFormatComponent : TextEditorComponent
{
    public override int Priority => 100;

    public CodeFormatComponent(TextEditorPanel panel)
        : base(panel)
    {
    }

    public override bool OnKeyDown(Key key, uint scanCode, KeyModifiers modifiers, bool repeat)
    {
        var ctrlKey = (int)global::Core.CoreOS.System.Platform.OSType == 1 ? KeyModifiers.LeftMeta | KeyModifiers.RightMeta : KeyModifiers.LeftControl | KeyModifiers.RightControl;
        var ctrlKeyPressed = (modifiers &
             ctrlKey) !=
            KeyModifiers.None;

        var shiftPressed = (modifiers &
             KeyModifiers.Shift) != KeyModifiers.None;

        // P is tested first and ignores Shift, so Ctrl+Shift+P also formats; only K is split on
        // Shift.
        if (ctrlKeyPressed && key == Key.P)
        {
            FormatDocument();
        }
        else if (!shiftPressed && ctrlKeyPressed && key == Key.K)
        {
            CommentLine();
        }
        else if (shiftPressed && ctrlKeyPressed && key == Key.K)
        {
            UncommentLine();
        }
        else
        {
            return false;
        }

        return true;
    }

    private void FormatDocument()
    {
        // We have no way of showing async errors to the user at the moment, disregard the Task
        Document.FormatCode().ConfigureAwait(false);
    }

    private void CommentLine()
    {
        if (Selection.Active)
        {
            var selectionArea = Selection.GetSelectionArea();

            var lb = Document.Lines[selectionArea.Start.Line];

            int startPos = selectionArea.Start.Line == selectionArea.End.Line ? selectionArea.Start.Column : 0;
            var lbLen = lb.Length;
            while (startPos < lbLen && (lb.Text[startPos] == ' ' || lb.Text[startPos] == '\t'))
            {
                startPos++;
            }

            lb.Insert(startPos, "/*");

            lb = Document.Lines[selectionArea.End.Line];
            // On a multi-line selection the opening insert was on another line, so the end column
            // needs no shift.
            int endPos = selectionArea.End.Column;
            if (selectionArea.End.Line == selectionArea.Start.Line)
            {
                endPos += "/*".Length; // because we added /* on the same line and we need to start after that
            }

            lb.Insert(endPos, "*/");
        }
        else
        {
            var lb = Document.Lines[Cursor.Line];

            int startPos = 0;
            var lbLen = lb.Length;
            while (startPos < lbLen && (lb.Text[startPos] == ' ' || lb.Text[startPos] == '\t'))
            {
                startPos++;
            }

            lb.Insert(startPos, "//");
        }
    }

    private void UncommentLine()
    {
        int startLine, endLine;
        if (Selection.Active)
        {
            var selectionArea = Selection.GetSelectionArea();

            startLine = selectionArea.Start.Line;
            endLine = selectionArea.End.Line;
        }
        else
        {
            startLine = Cursor.Line;
            endLine = startLine;
        }

        for (int i = startLine; i <= endLine; i++)
        {
            TextBufferLine lb = Document.Lines[i];

            int pos = lb.Text.IndexOf("//", StringComparison.OrdinalIgnoreCase);
            if (pos != -1)
            {
                lb.Delete(pos, "//".Length);
            }
            else
            {
                pos = lb.Text.IndexOf("/*", StringComparison.OrdinalIgnoreCase);
                if (pos != -1)
                {
                    lb.Delete(pos, "/*".Length);
                }
                else
                {
                    pos = lb.Text.IndexOf("*/", StringComparison.OrdinalIgnoreCase);
                    if (pos != -1)
                    {
                        lb.Delete(pos, "*/".Length);
                    }
                }
            }
        }
    }
}
