/*
 * Draws and edits the editor's text selection. Render halves the theme selection colour's alpha
 * when the panel is unfocused or the app is in the background, then RenderSelections draws a quad
 * per selected span, per line for column selections or as first, middle and last line pieces
 * otherwise. Mouse input selects a whole line from a thin strip at the gutter edge or on a quick
 * follow-up click, and a Hover event selects the token under the cursor and starts the stopwatch
 * that times that follow-up click. Escape cancels and Command or Control with A selects all.
 */
using TextUtil = FendaRen.Text.TextUtil;
using Core.CoreOS;
using Core.CoreOS.Input;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    public sealed class SelectionComponent : TextEditorComponent
    {
        #region Fields

        /// <summary>
        /// Restarted when a token is selected at the cursor; a left press within 250 ms of that
        /// restart selects the whole line.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch tripleClickStopwatch;

        #endregion

        #region Properties

        private float LineHeight => Panel.LineHeight;

        #endregion
        #region Constructor

        public SelectionComponent(TextEditorPanel panel) : base(panel)
        {
            tripleClickStopwatch = new System.Diagnostics.Stopwatch();
        }

        #endregion
        #region TextEditorComponent Overrides

        public override int Priority => -99;

        public override void Render(TimeSpan deltaTime, rect contentArea)
        {
            float x = contentArea.x;
            float y = contentArea.y;
            Colour selectionColour = TextEditorPanel.Theme.TmTheme.Selection;

            if (!Panel.Focused || DesktopManager.IsApplicationBackground())
            {
                selectionColour = new Colour(selectionColour);
                selectionColour.alphaf *= 0.5f;
            }

            RenderSelections(x, y, Selection, selectionColour);
        }

        public override void OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
        {
            // The gutter strip covers the last 5 pixels before GutterWidth; with a gutter 40 wide,
            // x between 35 and 40 selects the line.
            if (buttons == eMouseButtons.Left && mousex < Panel.GutterWidth && mousex > Panel.GutterWidth - 5)
                SelectLine();
            else if (buttons == eMouseButtons.Left && tripleClickStopwatch.IsRunning && tripleClickStopwatch.ElapsedMilliseconds < 250)
                SelectLine();
            else if (buttons == eMouseButtons.Hover)
            {
                SelectAtCursorPos();
                tripleClickStopwatch.Restart();
            }
        }

        public override bool OnKeyDown(Key key, uint scanCode, KeyModifiers modifiers, bool repeat)
        {
            // Command is the select-all modifier on macOS and Control elsewhere; either side's key
            // counts.
            KeyModifiers mod = global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS ? KeyModifiers.LeftMeta | KeyModifiers.RightMeta : KeyModifiers.LeftControl | KeyModifiers.RightControl;
            bool cmdDown = (modifiers & mod) != 0;

            // Returns true only for keys handled here, so other components still see everything
            // else.
            if (key == Key.Escape && Selection.Active)
            {
                CancelSelection();
            }
            else if (key == Key.A && cmdDown)
            {
                SelectAll();
            }
            else return false;
            return true;
        }

        public override void OnBuildContextMenu(System.Collections.Generic.List<ContextMenuItem> entries)
        {
            entries.Add(new ContextMenuItem(
                "TextEditor_SelectAll",
                SelectAll,
                "Control + A"
            ));
        }

        #endregion

        private void RenderSelections(float x, float y, Selection sel, Colour _colour)
        {
            sel.Refresh();

            if (!sel.IsValid()) return;
            var lines = Document.Lines;
            Document doc = Document;

            // Column selections draw one quad per non-empty span, each on its own line, from the
            // span's start offset to its end offset.
            if (sel.Type.IsColumnSelection())
            {
                for (int i = 0; i < sel.SelectionSpans.Count; i++)
                {
                    LineSpan span = sel.SelectionSpans[i];

                    if(span.Start == span.End) continue;

                    float leftOffset = Document.Lines[span.Line].Visual.GetCharacterXOffsetFromIndex(span.Start);
                    float rightOffset = Document.Lines[span.Line].Visual.GetCharacterXOffsetFromIndex(span.End);
                    
                    Scene.DrawQuad(x + leftOffset, y + span.Line * LineHeight, rightOffset - leftOffset + 1, LineHeight, _colour);
                }

                return;
            }

            // Stream selections use the first and last spans only; lines strictly between them are
            // drawn full width.
            LineSpan first = sel.SelectionSpans[0];
            LineSpan last = sel.SelectionSpans[sel.SelectionSpans.Count - 1];

            for (int i = 0; i < lines.Count; i++)
            {
                if (i == first.Line)
                {
                    int width;
                    int left = (int)Document.Lines[first.Line].Visual.GetCharacterXOffsetFromIndex(first.Start);
                    int right = (int)Document.Lines[first.Line].Visual.GetCharacterXOffsetFromIndex(first.End);

                    width = right - left;
                    // An empty first span, or one that continues onto later lines, is widened by
                    // one space so the selected line break stays visible; offsets 16 and 40 on a
                    // multi-line selection give 24 plus SpaceWidth.
                    if (width == 0 || last.Line != first.Line) width += TextEditorPanel.Theme.SpaceWidth;

                    Scene.DrawQuad(x + left, y + i * LineHeight, width + 1, LineHeight, _colour);
                }
                else if (i == last.Line)
                {
                    int width;
                    // The last line is only reached when it differs from the first; its quad
                    // starts at the span start when the span ends before the line's length and at
                    // zero otherwise, and is skipped when its width is zero.
                    int left = last.End < doc.Lines[last.Line].Length ? (int)Document.Lines[last.Line].Visual.GetCharacterXOffsetFromIndex(last.Start) : 0;
                    int right = (int)Document.Lines[last.Line].Visual.GetCharacterXOffsetFromIndex(last.End);

                    if (last.Start == 0 && left > 0) left = (int)Document.Lines[last.Line].Visual.GetCharacterXOffsetFromIndex(last.Start);
                    width = right - left;

                    if (width != 0) Scene.DrawQuad(x + left, y + i * LineHeight, width + 1, LineHeight, _colour);
                }
                else if (i > first.Line && i < last.Line)
                {
                    // A middle line is covered from its left edge to the end of its text plus one
                    // space width for the line break.
                    int width = (int)Document.Lines[i].Visual.GetCharacterXOffsetFromIndex(doc.Lines[i].Length);
                    width += TextEditorPanel.Theme.SpaceWidth;
                    Scene.DrawQuad(x, y + i * LineHeight, width + 1, LineHeight, _colour);
                }
            }
        }

        #region Helpers

        private void CancelSelection()
        {
            if (Selection.IsValid())
            {
                Selection.Cancel();
            }
        }

        private void SelectLine()
        {
            // Moving to column 0 before Begin and to int.MaxValue before Update makes the
            // line-type selection run from the start to the end of the cursor's line.
            Cursor.Set(-1, 0);
            Selection.Begin(eSelectionType.Line);
            Cursor.Set(-1, int.MaxValue);
            Selection.Update(eSelectionType.Line);
        }

        private void SelectAll()
        {
            // Selects from the first character to the end of the last line, then puts the cursor
            // at the far end.
            Selection.Set(new Position { Line = 0, Column = 0 },
                new Position { Line = Document.Lines.Count - 1, Column = Document.Lines[Document.Lines.Count - 1].Length },
                eSelectionType.Line);
            Cursor.Set(int.MaxValue, int.MaxValue);
        }

        public void SelectAtCursorPos()
        {
            var i0 = Cursor.Line;
            var text = Document.Lines[i0].Text;
            var i1 = 0;
            var i2 = 0;

            // The selection is set only when a token is found at the cursor column; i1 and i2
            // receive its bounds.
            if (TextUtil.GetTokenAtPosition(text, Cursor.Column, ref i1, ref i2) != null)
            {
                var line = Document.Lines[i0].Visual;

                // When i1 lies left of i2 on screen, i2 is moved one past the token end; for "foo
                // bar" with bounds 4 and 6 the selection becomes columns 4 to 7. Otherwise i1 is
                // recalculated from the x offset one character after it plus one pixel.
                if (line.GetCharacterXOffsetFromIndex(i1) < line.GetCharacterXOffsetFromIndex(i2))
                {
                    i2++;
                }
                else
                {
                    i1 = Document.Lines[i0].Visual.GetCharacterIndexFromXOffset(
                        Document.Lines[i0].Visual.GetCharacterXOffsetFromIndex(i1 + 1) + 1);
                }

                Selection.Set(new Position { Line = i0, Column = i1 }, new Position { Line = i0, Column = i2 }, eSelectionType.Line);
                Cursor.Set(-1, i2);
            }
        }

        #endregion
    }
}
