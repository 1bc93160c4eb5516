/*
 * Provides a multi-line text box that keeps its text in a code-editor document view and draws it
 * inside a child scroll panel, which keeps no scroll state of its own but reads and writes this
 * gadget's offset and area rects. Wrapping has two modes. When the box is read-only, the raw text
 * is word-wrapped by GetWrappedText and the result is written into the base Text. When it is
 * editable, the document keeps the raw text and BuildWrappedText builds a RenderData list of
 * visual lines; this object then acts as the view's wrap viewer, mapping physical cursor positions
 * to visual lines and back. Cursor moves, document edits and layout updates recompute the scroll
 * area and scroll offset, and the client render event draws only the visible slice. CommonInit
 * creates m_scrollPanel and m_docView, which several setters use without a null check.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Renderer;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using GMEdit = SolbeTec.TextEditor.TextEditorManager;
using Document = FendaRen.Document;
using CursorPos = FendaRen.CursorPos;
using CursorMovedArgs = FendaRen.CursorMovedArgs;
using FendaRen;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Text box variant with vertical and horizontal scrolling and optional wrapping. It also
    /// implements the wrapped-view members that convert between document positions and wrapped
    /// visual lines.
    /// </summary>
    public class MultiLineTextBox : TextBox, IWrappedTextView
    {
        /// <summary>
        /// Scroll offset in pixels. Only x and y are used. CustomScrollPanel reads and writes this
        /// same rect, so scroll-bar drags and cursor-driven scrolling share one value.
        /// </summary>
        private rect m_multiLineScrollOffset = new rect();
        /// <summary>
        /// Full content size that the scroll panel scrolls over, exposed as TotalScrollAreaRect. It
        /// is rebuilt by CalculateScrollArea.
        /// </summary>
        private rect m_scrollAreaRect = new rect();
        /// <summary>
        /// Clip width used at the last wrap. A non-forced UpdateTextWrapping skips rewrapping while
        /// the width is unchanged.
        /// </summary>
        private float m_wrappedWidth = 0;
        private bool m_bWrapText;
        /// <summary>
        /// Unwrapped text as last assigned. In read-only wrapping, base.Text holds a copy with
        /// inserted line breaks, so this field is the source for every rewrap.
        /// </summary>
        private string m_rawText;
        private CustomScrollPanel m_scrollPanel;
        /// <summary>
        /// Visual-line data for editable wrapping. It stays null until BuildWrappedT ext first
        /// runs, and each rebuild replaces it.
        /// </summary>
        private RenderData m_renderData;
        /// <summary>
        /// Pixel distance from the top of the view to the cursor's line at the last render. Up
        /// moves use it to keep the cursor on the same screen row.
        /// </summary>
        private float m_currentLineOffset;
        /// <summary>
        /// Display width of the widest document line. It is recomputed only while wrapping is off
        /// and serves as the horizontal scroll extent.
        /// </summary>
        private int m_docMaxLineWidth;
        /// <summary>
        /// Move type of the last cursor move in editable wrapping. PhysicalLineToVisual checks it
        /// for Home to pick the earlier visual line when the cursor sits at a wrap boundary.
        /// </summary>
        private CursorMovedArgs.eMoveType m_cursorMoveType;

        //----------------------------------------------------------------------------
        public MultiLineTextBox()
        {
            // A multi-line box does not select its whole content on focus. The widest-line width
            // starts at zero until text is measured.
            SelectOnFlowFocus = false;
            AlwaysSelectOnFocus = false;
            m_docMaxLineWidth = 0;
        }

        //----------------------------------------------------------------------------
        public override string ToolTipCaption
        {
            set
            {
                // The caption is copied to the scroll panel as well, so both gadgets carry the
                // same tooltip. m_scrollPanel must already exist.
                base.ToolTipCaption = value;
                m_scrollPanel.ToolTipCaption = value;
            }
        }

        //----------------------------------------------------------------------------
        public override string ToolTipLocalisationCaption
        {
            set
            {
                // Mirrors the localisation caption to the scroll panel, just like ToolTipCaption.
                base.ToolTipLocalisationCaption = value;
                m_scrollPanel.ToolTipLocalisationCaption = value;
            }
        }

        //----------------------------------------------------------------------------
        [CSS("wrap_text", "", eCSSMode.Style)]
        public bool WrapText
        {
            get
            { 
                return m_bWrapText;
            }
            set
            {
                // Work is done only on a real change. Wrapped lines never exceed the clip width,
                // so wrapping turns horizontal scrolling off and AdjustToScrollBars on; unwrapping
                // reverses both flags.
                if (value != m_bWrapText)
                {
                    m_bWrapText = value;
                    if (m_bWrapText)
                    {
                        m_scrollPanel.ScrollPanelFlags &= ~eScrollPanelFlags.HorizontalScroll;
                        m_scrollPanel.ScrollPanelFlags |= eScrollPanelFlags.AdjustToScrollBars;
                    }
                    else
                    {
                        m_scrollPanel.ScrollPanelFlags |= eScrollPanelFlags.HorizontalScroll;
                        m_scrollPanel.ScrollPanelFlags &= ~eScrollPanelFlags.AdjustToScrollBars;
                    }

                    // The document view is given this object as its wrap viewer only in editable
                    // wrapping. In every other mode the view lays out lines on its own.
                    m_docView.WrapViewer = EditableWrapping ? this : null;
                    // A forced rewrap, because the mode changed even if the clip width did not.
                    UpdateTextWrapping();
                }
            }
        }

        //----------------------------------------------------------------------------
        public override bool ReadOnly
        {
            get => base.ReadOnly;
            set
            { 
                // In editable wrapping, base.Text is the raw document text. It is captured before
                // the mode switch, since leaving editable mode rewraps from m_rawText.
                if (EditableWrapping)
                {
                    m_rawText = base.Text;
                }
                // Switching to read-only with wrapping on ends with wrapped text in base.Text.
                // Switching back to editable restores the raw capture first, so the editable
                // document never holds the inserted break characters.
                base.ReadOnly = value;
                m_docView.WrapViewer = EditableWrapping ? this : null;
                if (m_bWrapText)
                {
                    if (EditableWrapping)
                    {
                        base.Text = m_rawText;
                    }
                    // Forced rewrap in whichever mode is now active.
                    UpdateTextWrapping();
                }
            }
        }

        //----------------------------------------------------------------------------
        bool EditableWrapping => m_bWrapText && !ReadOnly;

        //----------------------------------------------------------------------------
        [CSS("wrap_default_text", "wrap the default (empty textbox) text", eCSSMode.Style)]
        public bool WrapDefaultText { get; set; }

        //--------------------------------------------------------------------
        public override string Text
        {
            get => base.Text;
            set
            {
                // The raw copy is stored before rewrapping. In read-only wrapping the base text is
                // then replaced by the wrapped form, so the getter returns wrapped text.
                base.Text = value;
                m_rawText = value;
                if (m_bWrapText)
                {
                    UpdateTextWrapping();
                }
            }
        }

        //----------------------------------------------------------------------------
        public override bool HasFocus
        {
            get
            { 
                // Focus usually sits on the inner scroll panel, so either gadget having it counts.
                // Before the panel exists, only the base focus is reported.
                return base.HasFocus || (m_scrollPanel?.HasFocus ?? false);
            }
        }

        //----------------------------------------------------------------------------
        protected override void CommonInit(string style = "multiline_text_box")
        {
            // The scroll panel is created and added first, because the handlers and properties
            // wired below use it.
            AcceptsFlow = true;
            DefaultTextColour = new Colour("0xff888888");

            m_scrollPanel = new CustomScrollPanel(this);
            m_scrollPanel.StyleName = "multiline_textbox_scroll_panel";
            AddGadget(m_scrollPanel);

            // Font settings are pushed into the style config before the editor settings object is
            // built from that config.
            m_styleConfig.SetFont(m_fontName, m_fontSize, m_fontAntiAlias, eFontStyleFlags.None, m_fontStyleName);
            m_settings = new MultiLineTextBoxEditorSettings(m_styleConfig);

            CodeEditor editor = GMEdit.TheCodeEditor;
            // The document view starts with empty text and this gadget as its owner. The obscuring
            // settings are copied across right away.
            m_docView = editor.CreateDocumentAndView(string.Empty, m_settings, this);
            m_docView.ObsuredChar = ObscuredChar;
            m_docView.Secret = ObscureText;

            // Cursor moves drive scrolling, and document edits rebuild the wrapped lines.
            // Selection changes only need a relayout and a redraw.
            m_docView.OnCursorMoved.DoEveryTime(Multi_OnCursorMoved);
            m_docView.GetDocument().OnDocumentChanged.DoEveryTime(MultiTextBox_OnDocumentChanged);
            m_docView.OnSelectionChanged.DoEveryTime((s) =>
                {
                    DirtyLayout();
                    RequireRender = true;
                });

            // Recomputes the widest line only when not wrapping, because wrapping uses the clip
            // width instead. Example: display widths 40, 120 and 75 give 120.
            var dostuff = new Action(() =>
            {
                if (!m_bWrapText)
                {
                    m_docMaxLineWidth = 0;
                    for (int i = 0; i < m_docView.GetDocument().GetLineCount(); ++i)
                    {
                        m_docMaxLineWidth = Math.Max(m_docMaxLineWidth, m_docView.GetDocument().GetDisplayWidth(i));
                    }
                }
            });

            // Any text change re-measures line widths.
            OnTextChanged.DoEveryTime((s) => { dostuff(); });

            // A font change invalidates all measurements. The view is invalidated and widths,
            // scroll area and layout are recomputed in that order, since the scroll area depends
            // on the widths.
            m_styleConfig.OnFontChanged.DoEveryTime((FontTTF font) =>
                {
                    m_docView.Invalidate();
                    dostuff();
                    CalculateScrollArea();
                    DirtyLayout();
                });

            OnRender.DoEveryTime(RenderContent);
            m_scrollPanel.OnClientRender.DoEveryTime(MultiTextBox_ClientRenderEvent);
            m_scrollPanel.OnFocus.DoEveryTime(Multi_FocusChangeEvent);
            // The default context menu is wired to the panel's mouse-up only when no ContextMenu
            // is set at initialisation time.
            if (ContextMenu == null)
            {
                m_scrollPanel.OnMouseUp.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
                {
                    // SysFlags is swapped for the panel's flags while the shared context-menu
                    // handler runs, because the click landed on the panel. The previous flags are
                    // restored afterwards.
                    var tmp = SysFlags;
                    SysFlags = m_scrollPanel.SysFlags;
                    TextBox_OpenDefaultContextMenu(_mousex, _mousey, _buttons);
                    SysFlags = tmp;
                });
            }
            // Focus given to this gadget is handed on to the scroll panel, which is where input is
            // received.
            OnFocus.DoEveryTime((_focus) =>
            {
                if (_focus)
                {
                    IDE.WindowManager.SetFocus(m_scrollPanel, true);
                }
            });

            // After each layout pass the scroll area is refreshed and a rewrap runs, but only if
            // the clip width changed.
            OnPostLayoutUpdate.DoEveryTime(Multi_OnLayoutUpdate);

            // Hover on the panel is routed through the text box's own enter and leave handlers.
            m_scrollPanel.OnEnter.DoEveryTime(TextBox_MouseEnterEvent);
            m_scrollPanel.OnLeave.DoEveryTime(TextBox_MouseLeaveEvent);

            StyleName = "multiline_text_box";
        }

        //----------------------------------------------------------------------------
        protected void MultiTextBox_OnDocumentChanged(DocumentView _view)
        {
            // Runs the base document handling, then rebuilds the visual lines in editable
            // wrapping, since any edit can move the wrap points.
            TextBox_OnDocumentChanged(_view);
            if (EditableWrapping)
            {
                BuildWrappedText();
            }
        }

        //----------------------------------------------------------------------------
        void Multi_FocusChangeEvent(bool _focus)
        {
            // Panel focus changes are re-raised as this gadget's OnFocus. When the panel gains
            // focus, it becomes the input source for this document view.
            FocusChangeEvent(_focus);
            OnFocus.Throw(_focus);
            if (_focus)
            {
                SolbeTec.TextEditor.TextEditorManager.SetInputSource(m_scrollPanel, this, m_docView);
            }
        }

        //----------------------------------------------------------------------------
        protected void Multi_OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
        {
            // The move type is recorded before CalculateWrappedCursorPos, because the visual-line
            // lookup depends on it.
            RequireRender = true;
            if (EditableWrapping)
            {
                m_cursorMoveType = _args.MoveType;
                CalculateWrappedCursorPos();
            }
            // The scroll area is refreshed before it is used below to clamp the vertical offset.
            CalculateScrollArea();
            DirtyLayout();

            // Restarts the cursor timer on every move.
            m_cursorTimer = 0;

            // Usable width is the clip width less two fixed 2-pixel amounts, and less the vertical
            // bar's width when that bar is enabled.
            float totalwidth = Layout.GetRelativeAreaRect((int)eAreaOffsets.ClipArea).w - 2 - 2;
            ScrollBar verts = m_scrollPanel.ScrollBars[(int)Direction.Vertical];
            ScrollBar horzs = m_scrollPanel.ScrollBars[(int)Direction.Horizontal];
            // With no scroll bars there is nothing to scroll, so the offset is left alone.
            if (verts == null && horzs == null)
            {
                return;
            }

            if (verts != null && !verts.Disabled)
            {
                totalwidth -= verts.RelativeContentRect.w;
            }

            // In editable wrapping, scrolling works in visual lines, so the physical line and
            // column are mapped to a wrapped line index.
            int logicalLine = _args.Line;
            if (EditableWrapping)
            {
                logicalLine = PhysicalLineToVisual(new FendaRen.Text.TextPos(_args.Line, _args.Column));
            }

            if (_args.MoveType == CursorMovedArgs.eMoveType.Up)
            {
                m_multiLineScrollOffset.y = logicalLine * LineHeight - m_currentLineOffset;
            }

            float viewheight = VerticalPageSize;
            if (horzs != null && !horzs.Disabled)
            {
                viewheight -= horzs.RelativeContentRect.h;
            }

            float cursoroffset = logicalLine * LineHeight - m_multiLineScrollOffset.y;

            float windowspaceabove = cursoroffset;
            float windowspacebelow = viewheight - (cursoroffset + LineHeight);

            // Negative space above means the cursor is over the top, so y shrinks by that amount.
            // Negative space below grows y instead.
            if (windowspaceabove < 0)
            {
                m_multiLineScrollOffset.y += windowspaceabove;
            }
            else if (windowspacebelow < 0)
            {
                m_multiLineScrollOffset.y -= windowspacebelow;
            }

            // Clamps y to the range from zero to the content height less the view height. Content
            // shorter than the view yields a bound of 0.
            float scrollboundy = Math.Max(0, m_scrollAreaRect.h - viewheight);
            m_multiLineScrollOffset.y = MathHelper.Clamp(m_multiLineScrollOffset.y, 0, scrollboundy);

            // Example for a cursor to the left: width 200, DisplayX 30, x 100. x becomes max(0, 30
            // - 50) = 0, so the cursor lands a quarter width in from the left edge where possible.
            if (horzs != null)
            {
                if (_args.DisplayX < m_multiLineScrollOffset.x)
                {
                    m_multiLineScrollOffset.x = Math.Max(0, _args.DisplayX - (totalwidth * 0.25f));
                }
                else if (_args.DisplayX >= (m_multiLineScrollOffset.x + totalwidth))
                {
                    // Example for a cursor to the right: width 200, rendered width 500, DisplayX
                    // 320, x 100. The right edge becomes min(500, 370) = 370, so x = 170. Taking
                    // the maximum with DisplayX keeps the bound at least at the cursor.
                    var userWidth = Math.Max(m_renderWidth, _args.DisplayX);
                    float spaceright = Math.Min(userWidth, _args.DisplayX + (totalwidth * 0.25f));
                    m_multiLineScrollOffset.x = spaceright - totalwidth;
                }
            }
        }

        //----------------------------------------------------------------------------
        void Multi_OnLayoutUpdate(bool _updated, rect _totalArea, rect _clipArea)
        {
            // Runs on every layout pass. The non-forced rewrap keeps this cheap while the width is
            // stable.
            CalculateScrollArea();
            if (m_bWrapText)
            {
                UpdateTextWrapping(false);
            }
        }

        //----------------------------------------------------------------------------
        private void CalculateScrollArea()
        {
            if (m_docView != null)
            {
                int numlines;
                if (EditableWrapping)
                {
                    // Editable wrapping counts visual lines from the render data, which is 0
                    // before the first build. Otherwise the view's line count is used.
                    numlines = m_renderData != null ? m_renderData.TextLines.Count() : 0;
                }
                else
                {
                    numlines = m_docView.GetVisibleLineCount();
                }

                // Wrapped content is exactly as wide as the clip rect, so no horizontal scroll is
                // needed. Unwrapped content uses the widest line plus 4 pixels.
                float longestlinewidth = m_bWrapText ? m_scrollPanel.RelativeClipRect.w : (m_docMaxLineWidth + 4);
                // Example: 20 lines at LineHeight 16 give a height of 321.
                float height = (numlines * LineHeight) + 1;
                m_scrollAreaRect = new rect(0, 0, longestlinewidth, height);
            }
        }

        //----------------------------------------------------------------------------
        private void UpdateTextWrapping(bool bForce = true)
        {
            float clipwidth = m_scrollPanel.RelativeClipRect.w;
            // Forced calls always rewrap. Non-forced calls rewrap only when the clip width differs
            // from the last wrap.
            if (bForce || clipwidth != m_wrappedWidth)
            {
                if (EditableWrapping)
                {
                    // Editable mode leaves the document text untouched and rebuilds only the
                    // visual-line list.
                    BuildWrappedText();
                    m_wrappedWidth = clipwidth;
                }
                else if (m_bWrapText && !string.IsNullOrEmpty(m_rawText))
                {
                    FontTTFforDPI fonttofit = m_styleConfig.GetFont();
                    // In read-only wrapping, the wrapped string replaces the displayed text, while
                    // m_rawText keeps the source.
                    string wrappedtext = GetWrappedText(m_rawText, clipwidth, fonttofit);

                    base.Text = wrappedtext;
                    m_wrappedWidth = clipwidth;
                }
                else
                {
                    // Wrapping off, or empty raw text, shows the raw text as is.
                    base.Text = m_rawText;
                }
            }
        }

        //----------------------------------------------------------------------------
        public static string GetWrappedText(string _rawText, float _width, FontTTFforDPI _dpiFont, List<RenderData.TextLine> _textLines = null)
        {
            // Word-wraps text to a pixel width. When _textLines is given, each visual line is also
            // recorded with its physical line index and its start offset inside that physical
            // line.
            if (string.IsNullOrEmpty(_rawText))
            {
                return string.Empty;
            }

            // Only '\n' splits physical lines. Each piece is wrapped on its own, and the pieces
            // are joined back with '\n'.
            string[] lines = _rawText.Split('\n');
            var font = _dpiFont;
            float spaceWidth = font.SpaceWidth;

            StringBuilder buildertext = new StringBuilder(1024);
            StringBuilder sb = new StringBuilder(1024);
            int physLine = -1;
            int charOffset = 0;
            foreach (string line in lines)
            {
                physLine++;

                // A line that fits whole is copied unchanged. An empty line measures 0, so it
                // always passes and becomes one empty visual line.
                font.MeasureString(line, out float width, out var _);
                if (width <= _width)
                {
                    buildertext.Append(line).Append('\n');
                    _textLines?.Add(new RenderData.TextLine(physLine, line));
                    continue;
                }

                // Splits the line into tokens, each a word plus its trailing spaces. Example: "ab
                // cd e" gives "ab  ", "cd " and "e". Leading spaces form a token of their own: "
                // ab" gives "  " and "ab".
                List<string> linebreaks = new List<string>();
                int str_len = line.Length;
                int str_offset = 0;
                bool prev_is_space = false;
                int j;
                for (j = 0; j < str_len; ++j)
                {
                    if (line[j] == ' ')
                    {
                        prev_is_space = true;
                    }
                    else if (prev_is_space)
                    {
                        string word = line.Substring(str_offset, j - str_offset);
                        linebreaks.Add(word);
                        str_offset = j;
                        prev_is_space = false;
                    }
                }

                if (str_offset < str_len)
                {
                    string last_word = line.Substring(str_offset, str_len - str_offset);
                    linebreaks.Add(last_word);
                }

                sb.Clear();
                float thiswidth = 0;
                // Offsets restart for each physical line, so CharStart is a column within that
                // line. Trailing spaces stay with the visual line that holds their word.
                charOffset = 0;
                foreach (string lb in linebreaks)
                {
                    bool first = sb.Length == 0;

                    float word_width = font.GetWidth(lb, 0);
                    // The compound assignment also updates thiswidth. newwidth is the running
                    // width of the current visual line including this token.
                    float newwidth = thiswidth += word_width;
                    if (newwidth <= _width)
                    { // add word to the current line
                        sb.Append(lb);
                        thiswidth = newwidth;
                        continue;
                    }

                    // ok does not fit, we break, do not commit the word yet
                    if (!first)
                    { // adjust width and commit line
                        buildertext.Append(sb).Append('\n');
                        if (_textLines != null)
                        {
                            // The committed text's length advances the offset. Example: committing
                            // "hello " at offset 0 makes the next visual line start at 6.
                            _textLines.Add(new RenderData.TextLine(physLine, sb.ToString(), charOffset));
                            charOffset += sb.Length;
                        }
                        sb.Clear();
                        thiswidth = 0;
                    }

                    // word fits on its own line
                    if (word_width <= _width)
                    {
                        sb.Append(lb);
                        thiswidth = word_width;
                        continue;
                    }

                    // otherwise we need to split the word

                    for (int i = 0; i < lb.Length; i++)
                    {
                        // decide if this char should fit
                        newwidth = font.GetWidth(sb.ToString() + lb[i], 0);
                        // Builds the token up character by character, measuring the current line
                        // plus the next character. When that exceeds the width, the line so far is
                        // committed and a new one begins.
                        if (newwidth > _width)
                        {
                            // commit line and start new one
                            buildertext.Append(sb).Append('\n');
                            if (_textLines != null)
                            {
                                _textLines.Add(new RenderData.TextLine(physLine, sb.ToString(), charOffset));
                                charOffset += sb.Length;
                            }
                            sb.Clear();
                            // adjust width - assume we are trimming off the left side of the word
                            // Something fuzzy.

                            newwidth -= thiswidth;
                        }

                        // output char
                        sb.Append(lb[i]);
                        thiswidth = newwidth;
                    }
                }

                // flush line
                if (sb.Length != 0)
                {
                    buildertext.Append(sb).Append('\n');
                    _textLines?.Add(new RenderData.TextLine(physLine, sb.ToString(), charOffset));
                }
            }

            // Each visual line is appended with a trailing '\n'; the final one is dropped so the
            // output has no trailing break.
            if (buildertext.Length > 0)
            {
                buildertext.Length -= 1; // remove new line at the end
            }

            return buildertext.ToString();
        }

        //----------------------------------------------------------------------------
        int SpaceWidth => (int)m_styleConfig.SpaceWidth;

        //----------------------------------------------------------------------------
        int TabWidth => (int)(m_styleConfig.SpaceWidth * m_settings.Options.TabSize);

        //----------------------------------------------------------------------------
        RenderData BuildWrappedText()
        {
            // The new RenderData is stored before it is filled, so CalculateWrappedCursorPos at
            // the end reads the fresh lines.
            var rd = new RenderData();
            m_renderData = rd;
            rd.DocView = m_docView;

            // In editable wrapping, Text is the unwrapped document text. The width is one pixel
            // short so the cursor fits after a full line.
            string text = Text;
            float width = m_scrollPanel.RelativeClipRect.w - 1; // minus one pixel for cursor

            var font = m_styleConfig.GetFont();
            List<RenderData.TextLine> visTextLines = new List<RenderData.TextLine>();

            // The returned string is unused here. Only the recorded visual lines feed the render
            // data.
            GetWrappedText(text, width, font, visTextLines);
            rd.TextLines = visTextLines;

            // temp - get colours and widths
            var config = m_docView.GetDocument().Settings.StyleConfig;
            // Per-line metrics let pixel positions and columns be converted for the cursor, the
            // selection and mouse hits.
            foreach (var line in visTextLines)
            {
                line.Metrics = TextRenderer.CalculateLineDisplayMetrics(line.Text, line.ColourSpans, TabWidth, config);
            }

            CalculateWrappedCursorPos();

            return rd;
        }

        //----------------------------------------------------------------------------
        private void CalculateWrappedCursorPos()
        {
            // Does nothing until the first wrapped build exists.
            if (m_renderData == null)
            {
                return;
            }
            var cpos = m_docView.CursorPos;
            var rd = m_renderData;
            List<RenderData.TextLine> visTextLines = rd.TextLines;

            // The cursor column stays physical, while the line becomes the visual index used both
            // for logic and for rendering.
            rd.CursorColumn = cpos.Column;
            int visibleLine = PhysicalLineToVisual(cpos);
            rd.CursorLine = rd.CursorRenderLine = visibleLine;
            var line = visibleLine >= 0 && visibleLine < visTextLines.Count ? visTextLines[visibleLine] : null;
            if (line != null)
            {
                // Converts the column to an offset within the visual line, then to pixels.
                // Example: CharStart 20 and column 27 give offset 7.
                var offsetcpos = cpos.Column - line.CharStart;
                int dispos = line.Metrics.GetWidthAtPos(offsetcpos, SpaceWidth, true);
                rd.CursorDisplayX = dispos;
            }
        }

        //----------------------------------------------------------------------------
        private void CalculateSelection(RenderData rd)
        {
            if (rd == null)
            {
                return;
            }
            Selection selection = m_docView.CurrentSelection;
            // Only line-type selections are mapped. Otherwise any existing spans are cleared, so
            // nothing stays highlighted.
            if (!selection.IsValid() || selection.Type != eSelectionType.Line)
            {
                rd.Selection?.Spans?.Clear();
                return;
            }

            List<FendaRen.Text.LineSpan> spans = new List<FendaRen.Text.LineSpan>();
            var visibleLines = rd.TextLines;

            // The first and last selection spans supply the start column on the first physical
            // line and the end column on the last.
            var masterspan = selection.SelectionSpans[0];
            var lastspan = selection.SelectionSpans[selection.SelectionSpans.Count - 1];
            int firstLine = masterspan.Line;
            int lastLine = lastspan.Line;
            int rangeStart = masterspan.Start;
            int rangeEnd = lastspan.End;
            bool set = false;
            bool done = false;
            // Walks the visual lines in order. Drawing starts at the line containing the start,
            // covers each line after it fully, and stops at the line containing the end.
            for (int i = 0; i < visibleLines.Count && !done; ++i)
            {
                var visLine = visibleLines[i];
                var physLine = visLine.LineNumber;
                int left = 0;
                int right = -1;
                if (!set && physLine == firstLine && rangeStart >= visLine.CharStart && rangeStart <= visLine.CharEnd)
                {
                    set = true;
                    left = rangeStart - visLine.CharStart;
                }

                if (set && physLine == lastLine && rangeEnd >= visLine.CharStart && rangeEnd <= visLine.CharEnd)
                {
                    right = rangeEnd - visLine.CharStart;
                    done = true;
                }

                if (set)
                {
                    if (right < 0)
                    {
                        right = visLine.CharEnd - visLine.CharStart;
                    }

                    int actualleft = visLine.Metrics.GetWidthAtPos(left, SpaceWidth, true);
                    int rightdistance = visLine.Metrics.GetWidthAtPos(right, SpaceWidth, true) - actualleft;
                    // A zero-width span, such as an empty selected line, is widened to one space
                    // so it is still visible.
                    if (rightdistance == 0)
                    {
                        rightdistance = (int)m_styleConfig.SpaceWidth;
                    }

                    // The span's line is a visual index over all lines. The render pass shifts it
                    // by -topline.
                    spans.Add(new FendaRen.Text.LineSpan(i, actualleft, rightdistance));
                }
            }
            rd.Selection.Spans = spans;
        }

        //----------------------------------------------------------------------------
        private int PhysicalLineToVisual(CursorPos cpos)
        {
            return PhysicalLineToVisual(cpos.GetPos());
        }

        //----------------------------------------------------------------------------
        private int PhysicalLineToVisual(FendaRen.Text.TextPos cpos)
        {
            // Linear search for the visual line whose physical line matches and whose inclusive
            // column range holds the column.
            var lines = m_renderData?.TextLines;
            if (lines != null)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    if (line.LineNumber == cpos.Line && cpos.Column >= line.CharStart && cpos.Column <= line.CharEnd)
                    {
                        // A column equal to CharEnd is also the next line's start. The later
                        // visual line is chosen unless the last move was Home. Example: wraps at
                        // 0..22 and 22..40 with column 22 give the second line.
                        if (m_cursorMoveType != CursorMovedArgs.eMoveType.Home && cpos.Column == line.CharEnd && i < lines.Count - 1 && lines[i + 1].LineNumber == cpos.Line)
                        {
                            return i + 1;
                        }
                        else
                        {
                            return i;
                        }
                    }
                }
            }
            // With no render data or no match, the physical line number itself is returned.
            return cpos.Line;
        }

        //----------------------------------------------------------------------------
        public void AdvanceCursorLine(CursorPos cursorPos, int lineDelta, bool bMaintainColumnPosition)
        {
            // Moves the cursor by visual lines and keeps its pixel x. The result is written back
            // into cursorPos as a physical line and column.
            if (m_renderData == null)
            {
                return;
            }
            int cline = PhysicalLineToVisual(cursorPos);
            // The target is clamped to the visual lines. If it clamps back to the current line, as
            // at the top or bottom, the cursor does not move.
            int line = MathHelper.Clamp(cline + lineDelta, 0, m_renderData.TextLines.Count - 1);
            if (line == cline)
            {
                return;
            }
            var textline = m_renderData.TextLines[line];
            var curtextline = m_renderData.TextLines[cline];

            int pos = curtextline.Metrics.GetWidthAtPos(cursorPos.Column - curtextline.CharStart, SpaceWidth, true);
            // Pixel x is converted to a column on the target line and capped at that line's
            // CharEnd. CharStart is added back to get a physical column.
            int newpos = Math.Min(textline.Metrics.GetPosAtWidth(pos, SpaceWidth, textline.Text) + textline.CharStart, textline.CharEnd);
            cursorPos.SetColumn(newpos);
            cursorPos.Line = textline.LineNumber;
        }

        //----------------------------------------------------------------------------
        public int CursorPosToDisplayX(CursorPos cursorPos)
        {
            if (m_renderData == null)
            {
                // Returns 0 when no wrap data exists or when the cursor maps outside the visual
                // lines.
                return 0;
            }
            int displayX = 0;
            int visline = PhysicalLineToVisual(cursorPos);
            if (visline >= 0 && visline < m_renderData.TextLines.Count)
            {
                var line = m_renderData.TextLines[visline];
                int pos = cursorPos.Column - line.CharStart;
                displayX = line.Metrics.GetWidthAtPos(pos, SpaceWidth, true);
            }
            return displayX;
        }

        //----------------------------------------------------------------------------
        public FendaRen.Text.TextPos DisplayPosToCharPos(int dispX, int visLine)
        {
            var lines = m_renderData?.TextLines;
            // With no visual lines, the document start (0, 0) is returned.
            if (lines == null || !lines.Any())
            {
                return new FendaRen.Text.TextPos(0, 0);
            }
            // Negative line indices clamp to the first visual line. Indices past the end return
            // the end of the last visual line.
            visLine = Math.Max(visLine, 0);
            if (visLine >= 0 && visLine < lines.Count)
            {
                var line = lines[visLine];
                int physLine = line.LineNumber;
                // Converts the pixel x to a column in the visual line, then offsets by CharStart
                // to make it physical.
                int txtPos = line.Metrics.GetPosAtWidth(dispX, SpaceWidth, line.Text);
                return new FendaRen.Text.TextPos(physLine, txtPos + line.CharStart);
            }
            else
            {
                var line = lines.Last();
                return new FendaRen.Text.TextPos(line.LineNumber, line.CharEnd);
            }
        }

        //----------------------------------------------------------------------------
        public RenderData.TextLine GetVisualLineAtCursorPos(CursorPos cursorPos)
        {
            // Returns null when there is no wrap data or the cursor maps outside the visual lines.
            if (m_renderData?.TextLines != null)
            {
                int visibleLine = PhysicalLineToVisual(cursorPos);
                if (visibleLine >= 0 && visibleLine < m_renderData.TextLines.Count)
                {
                    return m_renderData.TextLines[visibleLine];
                }
            }
            return null;
        }

        //----------------------------------------------------------------------------
        private void MultiTextBox_ClientRenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // The top line comes from the scroll offset. One extra line is drawn so a partly shown
            // line at the bottom is included.
            var topline = TopLine;
            int numvislines = MaxVisibleLines + 1;
            RenderData rd;
            // Editable wrapping draws its own wrapped lines and recomputes the selection each
            // frame. Otherwise the view supplies render data for the visible range only.
            if (EditableWrapping)
            {
                rd = m_renderData;
                CalculateSelection(rd);
            }
            else
            {
                rd = m_docView.GetRenderData(
                topline,
                    numvislines);
            }

            if (rd == null)
            {
                return;
            }

            float tabwidth = m_settings.StyleConfig.SpaceWidth * m_settings.Options.TabSize;
            bool drawCursor = DrawCursor();

            point pos = new point(
                _contentArea.x - m_multiLineScrollOffset.x,
                _contentArea.y - m_multiLineScrollOffset.y % LineHeight);

            // The placeholder text shows only while the box is unfocused and its text is empty on
            // at most one line. It can be wrapped to the content width.
            if (!HasFocus && !string.IsNullOrEmpty(DefaultText) && m_docView.GetDocument().GetLineCount() <= 1 && string.IsNullOrEmpty(Text))
            {
                FontTTFforDPI font = m_styleConfig.GetFont();

                if (WrapDefaultText)
                {
                    TextRenderer.DrawText(GetWrappedText(DefaultText, _contentArea.w, font), pos.x, pos.y, font, eFontAlign.Left, eFontAlign.Left, DefaultTextColour);
                }
                else
                {
                    TextRenderer.DrawText(DefaultText, pos.x, pos.y, font, eFontAlign.Left, eFontAlign.Left, DefaultTextColour);
                }
            }

            // for wrapped text we render all lines and we clip them here to show only the visible ones- otherwise we pass the full list of lines to render and will get back the ones we need.
            List<RenderData.TextLine> alllines = null;
            if (EditableWrapping)
            {
                // All wrapped lines are kept, then the list is cut to the visible window. The
                // cursor and selection are shifted by -topline so they index into the slice.
                alllines = new List<RenderData.TextLine>(m_renderData.TextLines);
                // this is pretty terrible but I don't want to change the render interface yet
                m_renderData.TextLines = alllines.GetRange(
                    topline,
                    Math.Min(numvislines, alllines.Count - topline));
                m_renderData.CursorRenderLine = m_renderData.CursorLine - topline;
                m_renderData.Selection.RenderLineOffset = -topline;
            }

            // The rendered width bounds horizontal scrolling on the next cursor move. The cursor's
            // screen offset is stored for Up moves.
            m_renderWidth = TextRenderer.DrawText(rd, pos, tabwidth, m_settings.StyleConfig, drawCursor);
            m_currentLineOffset = rd.CursorLine * LineHeight - m_multiLineScrollOffset.y;

            if (EditableWrapping)
            {
                // The full line list is restored after drawing, so lookups see every line again.
                m_renderData.TextLines = alllines;
            }
        }

        //----------------------------------------------------------------------------
        public override int GetVisibleLineCount()
        {
            return MaxVisibleLines;
        }

        //----------------------------------------------------------------------------
        float LineHeight => m_styleConfig.LineHeight;

        //----------------------------------------------------------------------------
        public int MaxVisibleLines
        {
            get
            {
                // Panel content height less an enabled horizontal bar, divided by LineHeight and
                // rounded up. Example: 100 / 16 = 6.25 gives 7.
                float h = m_scrollPanel.Layout.GetRelativeAreaRect((int)eAreaOffsets.ContentArea).h;
                ScrollBar horzs = m_scrollPanel.ScrollBars[(int)Direction.Horizontal];
                if (horzs != null && !horzs.Disabled)
                {
                    h -= horzs.RelativeContentRect.h;
                }
                return (int)Math.Ceiling(h / LineHeight);
            }
        }

        //----------------------------------------------------------------------------
        public int TopLine
        {
            // Index of the first line at least partly in view. Example: y 40 and LineHeight 16
            // give 2.
            get { return (int)Math.Floor(m_multiLineScrollOffset.y / LineHeight); }
        }

        //----------------------------------------------------------------------------
        public int TopCompleteLine
        {
            // Index of the first line fully in view. For the same example, the rounded-up value is
            // 3.
            get { return (int)Math.Ceiling(m_multiLineScrollOffset.y / LineHeight); }
        }

        //----------------------------------------------------------------------------
        public override void ClipPosToCursorPos(
            int _gadgetX,
            int _gadgetY,
            out int _cursorX,
            out int _cursorLine,

            point lineTopBot = null)
        {
            // Adds the scroll offset and converts y to a line. Example: gadget y 10, offset 40 and
            // LineHeight 16 give floor(50 / 16) = 3.
            _cursorX = _gadgetX + (int)m_multiLineScrollOffset.x;
            _cursorLine = (int)Math.Floor((_gadgetY + m_multiLineScrollOffset.y) / LineHeight);
        }

        //----------------------------------------------------------------------------
        public override void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
        {
            // Inverse of ClipPosToCursorPos. Subtracts the scroll offset and adds the clip area's
            // top so the result is in gadget coordinates.
            var GadgetArea = Layout.GetRelativeAreaRect((int)eAreaOffsets.ClipArea);
            _gadgetX = _cursorX - (int)m_multiLineScrollOffset.x;
            _gadgetY = (int)Math.Floor(_cursorLine * LineHeight - m_multiLineScrollOffset.y + GadgetArea.y);
        }

        //----------------------------------------------------------------------------
        public override bool HandleMouseEvents
        {
            get
            { 
                // Once the scroll panel exists, mouse handling belongs to it. Before that, the
                // base value is used.
                return m_scrollPanel?.HandleMouseEvents ?? base.HandleMouseEvents;
            }
            set
            {
                if (m_scrollPanel != null)
                {
                    m_scrollPanel.HandleMouseEvents = value;
                }
                else
                {
                    base.HandleMouseEvents = value;
                }
            }
        }

        //----------------------------------------------------------------------------
        [CSS("scroll_panel_style", "the style of the text box's scroll panel", eCSSMode.Style)]
        public string ScrollPanelStyleName { get => m_scrollPanel?.StyleName; set => m_scrollPanel.StyleName = value; }

        #region Save
        //----------------------------------------------------------------------------
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // Writes the gadget and its text box attributes. wrap_text is written only when true,
            // so false is left to the default.
            XmlElement thisNode = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);

            SaveTextBoxAttributes(thisNode);

            if (WrapText)
            {
                thisNode.SetAttribute("wrap_text", WrapText.ToString());
            }

            // The internally created scroll panel is passed to SaveContents in a list.
            LayoutManager.SaveContents(this, thisNode, _parentDocument, new() { m_scrollPanel } );

            return thisNode;
        }
        #endregion Save
        #region inner class definitions
        /// <summary>
        /// Scroll panel with no scroll state of its own. Its area and both scroll values read and
        /// write the parent's fields directly.
        /// </summary>
        class CustomScrollPanel : ScrollPanel
        {
            MultiLineTextBox m_parent;
            public CustomScrollPanel(MultiLineTextBox _parent) => m_parent = _parent;
            public override rect TotalScrollAreaRect => m_parent.m_scrollAreaRect;
            public override float HorizontalScrollValue
            {
                get => m_parent.m_multiLineScrollOffset.x;
                set => m_parent.m_multiLineScrollOffset.x = value;
            }
            public override float VerticalScrollValue
            {
                get
                { 
                    return m_parent.m_multiLineScrollOffset.y;
                }
                set
                {
                    m_parent.m_multiLineScrollOffset.y = value;
                }
            }
        }
        #endregion inner class definitions
    }
}
