using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2;
using Folding = SolbeTec.TextEditor2.Folding;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    /// <summary>
    /// Renders the line numbers
    /// </summary>
    public sealed class LineNumbersComponent : TextEditorComponent
    {
        /// <inheritdoc />
        public override int Priority => 60;

        /// <inheritdoc />
        public override int GutterRail => 30;

        /// <summary>
        /// How many characters wide the line numbers gutter should be
        /// </summary>
        private int charLength;

        private float gutterWidth;
        private bool isWidthDirty;
        private readonly global::Graphics.Text.Text.BatchState textBatch;

        /// <inheritdoc />
        public override float GutterWidth
        {
            // The getter recomputes on demand, so layout gets the current width even before the
            // first gutter render.
            get
            {
                RefreshWidth();
                return gutterWidth;
            }
        }

        /// <summary>
        /// Creates a new widget
        /// </summary>
        public LineNumbersComponent(TextEditorPanel panel)
            : base(panel)
        {
            textBatch = new global::Graphics.Text.Text.BatchState();
            isWidthDirty = true;

            Document.OnDocumentChanged.DoEveryTime(Document_OnDocumentChanged);
        }

        /// <inheritdoc />
        public override void Destroy()
        {
            Document.OnDocumentChanged.Remove(Document_OnDocumentChanged);
        }

        /// <inheritdoc />
        public override void RenderGutter(TimeSpan deltaTime, rect contentArea, Folding.VirtualPage page)
        {
            if (!TextEditorPanel.Options.ShowLineNumbers)
            {
                return;
            }

            RefreshWidth();

            // The font size includes zoom and is cut to a whole number, matching the sizing in
            // RefreshWidth so the digits fit the gutter.
            int fontSize = (int)(TextEditorPanel.Theme.Font.Size * TextEditorPanel.ZoomFactor);

            TextEditorPanel.Theme.MatchRule(null, out var lColor, out _, out var font, out _);
            var fColor = TextEditorPanel.Theme.TmTheme.GutterForeground;
            
            textBatch.Reset();

            // Only a focused editor highlights the current line number. The value -1 never equals
            // a line index.
            int cLine = Panel.Focused ? Cursor.Line : -1;
            for (int i = 0, cnt = page.Count; i < cnt; i++)
            {
                var region = page[i];
                float y = region.StartVirtLine * Panel.LineHeight;

                // EndPhysLine is exclusive. Line numbers are shown starting at 1, so line 0 is
                // drawn as "1".
                for (int line = region.StartPhysLine; line < region.EndPhysLine; line++)
                {
                    // Numbers are padded on the left to charLength so they line up on the right.
                    // With charLength 3, line 7 is drawn as "  7".
                    global::Graphics.Text.Text.Draw((int)contentArea.left + 2, (int)y, (line + 1).ToString("G").PadLeft(charLength, ' '), font, fontSize, line == cLine ? lColor : fColor, null, false, textBatch);
                    y += Panel.LineHeight;
                }
            }
            
            textBatch.End();
        }

        /// <summary>
        /// Called when the document is changed
        /// </summary>
        private void Document_OnDocumentChanged(Document _doc, int _startline, int _startcolumn, int _endline, int _endcolumn, string _text)
        {
            // Need to recalculate gutter width
            if (_startline != _endline)
            {
                // Only multi-line changes can change the line count, and so the digit count. Edits
                // inside one line leave the width alone.
                isWidthDirty = true;
            }
        }

        /// <summary>
        /// Calculates the gutter width if dirty
        /// </summary>
        private void RefreshWidth()
        {
            if (!isWidthDirty)
            {
                return;
            }

            // Calculates the width of the gutter from the digit count of the largest line number
            isWidthDirty = false;

            if (!TextEditorPanel.Options.ShowLineNumbers)
            {
                gutterWidth = 0;
                charLength = 0;
                return;
            }

            // Find which document in this workspace has the most line numbers
            charLength = 0;
            // Every editor in the window shares the widest digit count, so gutters stay aligned
            // when switching between files.
            for (int i = 0, c = Panel.Window.Editors.Count; i < c; i++)
            {
                if (Panel.Window.Editors[i] is not TextEditorPanel editor)
                {
                    continue;
                }

                charLength = Math.Max(charLength, ResolveCharLengthForDocument(editor.Document));
            }

            int fontSize = (int)(TextEditorPanel.Theme.Font.Size * TextEditorPanel.ZoomFactor);

            TextEditorPanel.Theme.MatchRule(null, out _, out _, out var font, out _);
            // For example, 4 digits of width 8 plus 4 DPI-scaled pixels of padding gives 32 + 4 at
            // a DPI scale of 1.
            gutterWidth = font.GetGlyphWidth('0', fontSize) * charLength + GUILayout.DPIPixelToScreenConversion * 4;
        }

        /// <summary>
        /// Gets how many characters wide the line numbers gutter should be
        /// </summary>
        private static int ResolveCharLengthForDocument(Document document)
        {
            int length = 0;
            int count = document.Lines.Count;
            // This counts decimal digits, so 1234 lines gives 4 and 0 lines gives 0.
            while (count > 0)
            {
                count /= 10;
                length++;
            }

            // At least two digits wide
            length = Math.Max(2, length);
            return length;
        }
    }
}
