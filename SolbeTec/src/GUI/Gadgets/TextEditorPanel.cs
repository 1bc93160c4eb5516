/*
 * Implements a scrollable code-editor gadget that draws a DocumentView's text, a column of gutter
 * plugins, code-folding markers and a blinking caret, and turns mouse and keyboard input into
 * breakpoints, help lookups, context menus and fold toggles. Assigning DocumentView subscribes the
 * panel to events on the view and its document. Those handlers request redraws, dirty the layout
 * or adjust m_scrollOffset. Each render fetches a fresh RenderData window from TopLine onward,
 * recomputes the gutter width, then draws tab lines, the current-line highlight, fold points, the
 * text and finally the gutter. m_scrollOffset, in display pixels, is the state that the coordinate
 * conversions, HandleCursorMoved and rendering all divide or multiply by LineHeight, and Destroy
 * is where the global WindowManager hooks added in InitTextEd are removed.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.GUI.Gadgets.Containers;

using FendaRen;
using FendaRen.Config;
using FendaRen.Text;
using SolbeTec.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.TextEditor;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GMDebug;
using SolbeTec.Plugins;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Implements IDocumentViewer so TextEditorManager can track the panel against a view; the
    /// DocumentView setter unregisters it from the outgoing view.
    /// </summary>
    public class TextEditorPanel : ScrollPanel, IDocumentViewer
    {
        /// <summary>
        /// Milliseconds into the current blink cycle, wrapped into the range 0 to twice
        /// BlinkTimeMS; the caret shows during the first half. It is reset to zero on focus changes
        /// and cursor moves so the caret appears immediately.
        /// </summary>
        protected float m_cursorTimer = 0;
        /// <summary>
        /// Set only by the focus handler; DrawCursor requires it, so an unfocused panel draws no
        /// caret.
        /// </summary>
        protected bool m_focused = false;

        /// <summary>
        /// Created in InitTextEd, handed each new view in the DocumentView setter and repositioned
        /// after every input pass in TextEditorPanel_ProcessInput.
        /// </summary>
        CodeCompletionWindow m_codeCompletion;

        /// <summary>
        /// Pixel distance from the top of the visible area to the caret's line, recorded while
        /// drawing the current-line highlight. On a mouse click HandleCursorMoved subtracts it from
        /// the clicked line's position, so the clicked line stays at the same screen height instead
        /// of jumping.
        /// </summary>
        private float m_currentLineOffset;
        /// <summary>
        /// Number of unfolded lines reported by the view, refreshed after layout, on document
        /// change and on fold change; it sets the scrollable height and the vertical scroll clamp.
        /// </summary>
        private float m_visibleLineCount;
        private DocumentView m_docView;

        #region Framework Styles
        /// <summary>
        /// Forwards to the Gutter style so a CSS value can rename the style used for the gutter
        /// background frame.
        /// </summary>
        [CSS("gutter_style", "The style name used for the gutter frame", eCSSMode.Style)]
        public string GutterStyleName
        {
            get
            {
                return Gutter.StyleName;
            }
            set
            {
                Gutter.StyleName = value;
            }
        }

        /// <summary>
        /// Background style for the gutter; InitTextEd gives it a default style name and a
        /// texture-loaded handler that requests a redraw.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        protected GUIStyle Gutter = new GUIStyle();

        /// <summary>
        /// Frames drawn in the gutter beside the caret's line: the line frame spans the full line
        /// height and the arrow frame is centred vertically within it.
        /// </summary>
        private GUIStyle CodeIndicatorLine = new GUIStyle();
        private GUIStyle CodeIndicatorArrow = new GUIStyle();

        [CSS("cursor_image", "The image to use for the white cursor/caret", eCSSMode.Style)]
        public string CursorImageName { get; set; } = "IBar";

        [CSS("cursor_image_black", "The image to use for the black cursor/caret", eCSSMode.Style)]
        public string CursorBlackImageName { get; set; } = "IBarBlack";

        /// <summary>
        /// Left inset of the first plugin column inside the gutter; it is also subtracted from the
        /// width of the row rectangle each plugin receives.
        /// </summary>
        [CSS("gutter_border", "The offset from the edge of the gutter to the edge of the gutter plugins", eCSSMode.Style)]
        public GUIAlignmentInput GutterBorder { get; set; }
        [CSS("text_margin", "margin between gutter/fold area edge and text", eCSSMode.Style)]
        public GUIAlignmentInput TextMarginDefault { get; set; }
        [CSS("fold_area_margin", "margin between gutter edge and folding column", eCSSMode.Style)]
        public GUIAlignmentInput FoldAreaMargin { get; set; }
        [CSS("fold_area_width", "width of folding column excluding margin", eCSSMode.Style)]
        public GUIAlignmentInput FoldAreaWidth { get; set; }
        [CSS("fold_line_colour", "colour of code folding margin line", eCSSMode.Style)]
        public Colour FoldLineColour { get; set; }
        [CSS("fold_line_hi_colour", "colour of highlighted code folding margin line", eCSSMode.Style)]
        public Colour FoldLineActiveColour { get; set; }
        [CSS("fold_margin_colour", "colour of highlighted code folding column", eCSSMode.Style)]
        public Colour FoldMarginColour { get; set; }

        /// <summary>
        /// Fold marker images: plus for collapsed regions, minus for expanded ones, each with a
        /// hover variant chosen when the region matches HighlightedFoldId.
        /// </summary>
        private GUIStyle CodeFoldPlus = new GUIStyle();
        private GUIStyle CodeFoldPlusOver = new GUIStyle();
        private GUIStyle CodeFoldMinus = new GUIStyle();
        private GUIStyle CodeFoldMinusOver = new GUIStyle();

        /// <summary>
        /// Written as a side effect of reading TextMargin; true only when the view allows folding
        /// and the document has fold regions.
        /// </summary>
        private bool m_bCodeFoldIndent;
        /// <summary>
        /// Gap between the gutter and the text. With the defaults set in InitTextEd it is 1 pixel
        /// when there are no fold regions, and 1 + 1 + 11 = 13 pixels when folding is active,
        /// reserving room for the fold column.
        /// </summary>
        private float TextMargin
        {
            get
            {
                float margin = TextMarginDefault.value;
                var doc = GetDocument();
                // Both conditions must hold; a missing view or document counts as no folding, so
                // no fold column space is reserved.
                m_bCodeFoldIndent = m_docView?.AllowCodeFolding == true && doc?.HasCodeFoldingRegions() == true;
                if (m_bCodeFoldIndent)
                {
                    margin += FoldAreaMargin.value + FoldAreaWidth.value;
                }
                return margin;
            }
        }

        /// <summary>
        /// Gap added after each plugin column of positive width when measuring the gutter, and
        /// after every plugin when placing them for drawing.
        /// </summary>
        [CSS("gutter_plugin_spacing", "The space between the gutter plugin columns", eCSSMode.Style)]
        public GUIAlignmentInput GutterPluginSpacing { get; set; }

        /// <summary>
        /// When false CalcGutterWidth yields 0, which skips plugin setup in the render pass and
        /// skips RenderGutter altogether.
        /// </summary>
        [CSS("show_gutter", "Whether to show the gutter", eCSSMode.Style)]
        public bool ShowGutter { get; set; }

        /// <summary>
        /// Read by HandleCursorMoved: with 0.25 and a 400-pixel text area, horizontal scrolling
        /// moves in steps of up to 100 pixels beyond the caret.
        /// </summary>
        [CSS("cursor_horizontal_inc", "The fraction of total panel width to increment the horizontal scroll value by when the text cursor goes beyond the edge of the panel", eCSSMode.Style)]
        public float CursorHorizontalIncrement { get; set; }

        [CSS("cursor_blink_rate", "The number of blinks for the text cursor in one second", eCSSMode.Style)]
        public float BlinkRate { get; set; }

        /// <summary>
        /// Length of each half of a blink cycle: a rate of 2 gives 500 ms visible then 500 ms
        /// hidden. A rate of zero or less gives float.MaxValue, which TextEditorPanel_ProcessEvent
        /// skips and DrawCursor treats as always visible while focused.
        /// </summary>
        protected float BlinkTimeMS
        {
            get
            {
                return BlinkRate > 0.0f ? (1000.0f / BlinkRate) : float.MaxValue;
            }
        }

        #endregion

        #region Rendering/additional data

        /// <summary>
        /// Page height over line height rounded to the nearest whole line: a 310-pixel page with
        /// 20-pixel lines gives 15.5 + 0.5, truncated to 16. Rendering asks the view for one more
        /// line than this.
        /// </summary>
        public int MaxVisibleLines
        {
            get
            {
                return Math.Max(0, (int)((VerticalPageSize / LineHeight) + 0.5f));
            }
        }

        /// <summary>
        /// Index of the first visible row counted in unfolded lines, including a row partly
        /// scrolled off the top: a scroll of 45 with 20-pixel lines gives 2.
        /// </summary>
        public int TopLine
        {
            get
            {
                return Math.Max(0, (int)Math.Floor(m_scrollOffset.y / LineHeight));
            }
        }

        /// <summary>
        /// First row shown in full: a scroll of 45 with 20-pixel lines rounds up to 3, while an
        /// exact multiple such as 40 gives the same value as TopLine.
        /// </summary>
        public int TopCompleteLine
        {
            get
            {
                return Math.Max(0, (int)Math.Ceiling(m_scrollOffset.y / LineHeight));
            }
        }

        /// <summary>
        /// Width is the widest rendered line plus the gutter and text margin plus six space widths
        /// of slack; height allows two lines beyond the visible line count. Without render data it
        /// is an empty rectangle, so nothing scrolls before the first render.
        /// </summary>
        public override SolbeTec.Core.Utils.rect TotalScrollAreaRect
        {
            get
            {
                if (m_renderData == null)
                {
                    return new SolbeTec.Core.Utils.rect();
                }
                return new SolbeTec.Core.Utils.rect(0, 0, m_renderData.MaxDisplayWidth + GetGutterWidth(true) + (m_renderData.StyleConfig.SpaceWidth * 6), (m_visibleLineCount+2) * LineHeight, false);
            }
        }

        /// <summary>
        /// Both scroll values read and write m_scrollOffset directly, so base-class scrolling and
        /// this panel's own adjustments act on one shared offset.
        /// </summary>
        public override float HorizontalScrollValue
        {
            get
            {
                return m_scrollOffset.x;
            }
            set
            {
                m_scrollOffset.x = value;
            }
        }

        public override float VerticalScrollValue
        {
            get
            {
                return m_scrollOffset.y;
            }
            set
            {
                m_scrollOffset.y = value;
            }
        }

        /// <summary>
        /// Only x and y are read in this class, as the horizontal and vertical scroll positions.
        /// </summary>
        protected SolbeTec.Core.Utils.rect m_scrollOffset = new SolbeTec.Core.Utils.rect(); // this is the offset of where the editor has scrolled too (in display coordinates)
        /// <summary>
        /// Window of rendered lines built by the view starting at TopLine; null until the first
        /// render or cursor move, and set back to null whenever the view is replaced.
        /// </summary>
        protected RenderData m_renderData { get; set; } = null;

        /// <summary>
        /// Fold region under the pointer in the fold column, or -1 for none; the setter only
        /// requests a redraw when the id changes, because the mouse-move handler assigns it on
        /// every move.
        /// </summary>
        private int m_highlightedFoldId = -1;
        private int HighlightedFoldId
        {
            get
            {
                return m_highlightedFoldId;
            }
            set
            {
                if (m_highlightedFoldId != value)
                {
                    m_highlightedFoldId = value;
                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Moves the panel's subscriptions from the outgoing view and its document to the incoming
        /// ones, then clears render data and notifies listeners. Removing the old handlers first
        /// keeps an old document from driving this panel after the switch.
        /// </summary>
        public DocumentView DocumentView
        {
            get
            {
                return m_docView;
            }
            set
            {
                if (m_docView != null)
                {
                    m_docView.OnCursorMoved -= TextEditorPanel_OnCursorMoved;
                    m_docView.OnScroll -= TextEditorPanel_OnScroll;
                    m_docView.OnFoldStateChanged -= TextEditorPanel_OnFoldStateChanged;
                    m_docView.OnSelectionChanged -= TextEditorPanel_OnSelectionChanged;
                    FendaRen.Document doc = m_docView.GetDocument();
                    doc.OnDocumentChanged -= TextEditorPanel_OnDocumentChanged;
                    doc.OnDocumentModifiedStateChanged -= TextEditorPanel_OnDocumentModifiedStateChanged;
                    doc.OnDocumentRefresh -= TextEditorPanel_OnDocumentRefresh;

                    // Only the outgoing view is unregistered from TextEditorManager in this
                    // setter.
                    TextEditorManager.UnregisterViewer(m_docView, this);
                }
                if (value != null)
                {
                    value.OnCursorMoved += TextEditorPanel_OnCursorMoved;
                    value.OnScroll += TextEditorPanel_OnScroll;
                    value.OnSelectionChanged += TextEditorPanel_OnSelectionChanged;
                    value.OnFoldStateChanged += TextEditorPanel_OnFoldStateChanged;
                    FendaRen.Document doc = value.GetDocument();
                    doc.OnDocumentChanged += TextEditorPanel_OnDocumentChanged;
                    doc.OnDocumentModifiedStateChanged += TextEditorPanel_OnDocumentModifiedStateChanged;
                    doc.OnDocumentRefresh += TextEditorPanel_OnDocumentRefresh;
                }
                m_docView = value;
                // The cached render data describes the previous view's lines; clearing it makes
                // the next render or cursor move rebuild it from the new view.
                m_renderData = null;
                if (m_docView != null)
                {
                    // The completion window receives the new view together with its document's
                    // style configuration.
                    m_codeCompletion?.SetDocumentView(value, m_docView.GetDocument().Settings.StyleConfig);
                }
                // Listeners receive the new document's source file, or an empty string when the
                // view is cleared.
                OnDocumentViewSet?.Throw(m_docView != null ? m_docView.GetDocument().SourceFile : "");
            }
        }

        /// <summary>
        /// Null-safe accessor for callers that may run before a view is attached.
        /// </summary>
        public FendaRen.Document GetDocument()
        {
            if (m_docView != null)
            {
                return m_docView.GetDocument();
            }
            return null;
        }

        /// <summary>
        /// Falls back to 1 without a view, so the divisions by LineHeight in TopLine,
        /// TopCompleteLine and the coordinate conversions stay defined.
        /// </summary>
        protected float LineHeight
        {
            get
            {
                return m_docView == null ? 1 : m_docView.GetDocument().Settings.StyleConfig.LineHeight;
            }
        }

        /// <summary>
        /// Gates the breakpoint and convert-to-visual entries added in AddMenuOptions; InitTextEd
        /// turns it on.
        /// </summary>
        public bool AllowConvertToDnD { get; set; }

        public bool DebuggerView { get; set; }

        /// <summary>
        /// True only while the panel is marked as a debugger view and the IDE is debugging.
        /// </summary>
        public bool ActiveDebugView
        {
            get { return DebuggerView && IDE.Debugging; }
        }

        /// <summary>
        /// Raised from the DocumentView setter; Destroy clears it before clearing the view, so
        /// listeners do not hear the final null assignment.
        /// </summary>
        public WeakEvent<DocumentViewSet> OnDocumentViewSet;
        /// <summary>
        /// Optional tab: it supplies the resource passed to gutter plugins, the label that gains a
        /// leading asterisk when modified, and the document type that decides whether breakpoints
        /// are allowed.
        /// </summary>
        public DocumentTabItem AssociatedTab = null;

        /// <summary>
        /// When false the highlight is skipped and m_currentLineOffset keeps its last value, which
        /// mouse-click scrolling in HandleCursorMoved then reuses.
        /// </summary>
        public bool DrawCurrentLineHighlight { get; set; } = true;

        // mouse cursor:
        protected int m_cursorID = -1;
        /// <summary>
        /// Screen position of the last mouse press; the release handlers compare against it to tell
        /// a click from a drag and to require that a breakpoint click started in the breakpoint
        /// column.
        /// </summary>
        point m_mouseDownPos = new point();

        /// <summary>
        /// Horizontal span of the breakpoint plugin column, written by CalcGutterWidth; only left
        /// and right are set.
        /// </summary>
        rect m_breakpointGutterArea = new rect();

        #endregion

        /// <summary>
        /// The base ScrollPanel gets the panel's style name; all other setup runs in the virtual
        /// InitTextEd, so a subclass override runs from this constructor.
        /// </summary>
        public TextEditorPanel() : base("text_editor_panel")
        {
            InitTextEd();
        }

        /// <summary>
        /// Sets default style values, binds the style frames, hooks the panel's own input events
        /// and three global WindowManager events, then registers keyboard commands. The global
        /// hooks stay attached until Destroy removes them.
        /// </summary>
        protected virtual void InitTextEd()
        {
            AllowConvertToDnD = true;
            AcceptsFlow = true;
            m_codeCompletion = new CodeCompletionWindow(this);

            #region DefaultCSS

            // Default style values: 1-pixel gutter border, plugin spacing, text margin and fold
            // margin, and an 11-pixel fold column; CSS can replace any of them.
            GutterBorder = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
            GutterPluginSpacing = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);

            TextMarginDefault = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
            FoldAreaMargin = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
            FoldAreaWidth = new GUIAlignmentInput(11, eGUIAlignmentMode.Pixel, false);

            #endregion
            StyleName = "text_editor_panel";

            // A style's texture may arrive after the first draw, so each frame requests a redraw
            // when its image loads.
            Gutter.Frame.OnTextureLoaded += delegate() { RequireRender = true; };
            Gutter.StyleName = "text_editor_gutter";

            CodeIndicatorArrow.Frame.OnTextureLoaded += delegate () { RequireRender = true; };
            CodeIndicatorArrow.StyleName = "text_editor_line_indicator_arrow";

            CodeIndicatorLine.Frame.OnTextureLoaded += delegate () { RequireRender = true; };
            CodeIndicatorLine.StyleName = "text_editor_line_indicator";

            CodeFoldPlus.Frame.OnTextureLoaded += delegate () { RequireRender = true; };
            CodeFoldPlus.StyleName = "text_editor_code_fold_plus";

            CodeFoldPlusOver.Frame.OnTextureLoaded += delegate () { RequireRender = true; };
            CodeFoldPlusOver.StyleName = "text_editor_code_fold_plus_over";

            CodeFoldMinus.Frame.OnTextureLoaded += delegate () { RequireRender = true; };
            CodeFoldMinus.StyleName = "text_editor_code_fold_minus";

            CodeFoldMinusOver.Frame.OnTextureLoaded += delegate () { RequireRender = true; };
            CodeFoldMinusOver.StyleName = "text_editor_code_fold_minus_over";

            // Rendering runs on client render, text state is refreshed after layout, code
            // completion after input, and gutter plugins are polled every process tick.
            OnClientRender += TextEditorPanel_Render;
            WindowManager.OnPostLayout += TextEditorPanel_ProcessText;
            OnFocus += TextEditorPanel_FocusEvent;
            WindowManager.OnPostInput += TextEditorPanel_ProcessInput;
            WindowManager.OnProcess += TextEditorPanel_ProcessPlugins;

            OnKeyDown += TextEditorPanel_KeyDownEvent;

            OnMouseDown += TextEditorPanel_MouseDownEvent;
            OnMouseUp += TextEditorPanel_MouseUpEvent;
            OnLeave += TextEditorPanel_MouseLeaveEvent;
            OnMouseMove += TextEditorPanel_MouseMoveEvent;

            OverridesFlowKey = true;
            //nothing else stopping the clicks on the scroll bar returning focus 
            foreach (ScrollBar sb in ScrollBars)
            {
                // Focusing a scroll bar hands active-gadget status back to the editor.
                sb.OnFocus += ScrollBar_SetFocus;
            }

            InitKeyboardBindings();
        }

        /// <summary>
        /// Registers an escape command and a go-to-line command for this gadget type; go-to-line is
        /// bound to Command+G on macOS and CTRL+G on every other platform.
        /// </summary>
        private void InitKeyboardBindings()
        {
            KeyboardShortcutManager.AddCommand("TextEditorEscape", "Escape", Type, "Cancel");

            // Goto Line
            if (global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS)
            {
                KeyboardShortcutManager.AddCommand("TextEditorGotoLine", "Command+G", Type);
            }
            else
            {
                KeyboardShortcutManager.AddCommand("TextEditorGotoLine", "CTRL+G", Type);
            }
        }

        /// <summary>
        /// Status bar widgets exist only after AddStatusBar; the handlers that use them check
        /// m_statusbar or m_intellisense_pos for null first.
        /// </summary>
        GUIBase m_statusbar = null;
        Label m_intellisense_pos = null;
        FormattedLabel m_intellisense_function = null;
        Label m_statusOverwriteLabel = null;

        /// <summary>
        /// Builds the status bar from the TextEditor_StatusBar layout, looks up its three labels by
        /// name and keeps the bar height and this panel's bottom margin in step with the label
        /// fonts. The layout must contain those named gadgets, as they are used without null
        /// checks. Double-clicking the overwrite label toggles overwrite mode on the shared code
        /// editor.
        /// </summary>
        public void AddStatusBar()
        {
            StyleName = "text_editor_control_client_panel";

            var layout = LayoutManager.CreateLayout("TextEditor_StatusBar");

            m_statusbar = layout[0] as GUIBase;
            m_intellisense_pos = m_statusbar.FindGadget<Label>("intellisense_pos_label");
            m_intellisense_function = m_statusbar.FindGadget<FormattedLabel>("intellisense_function_label");
            m_statusOverwriteLabel = m_statusbar.FindGadget<Label>("overwrite_label");
            AddGadget(m_statusbar);

            // A font change on either label can change the bar height, so each label recomputes
            // it.
            m_intellisense_pos.OnFontChanged += delegate (FontTTF _font)
            {
                UpdateStatusBarHeight(m_statusbar, m_intellisense_pos, m_intellisense_function);
            };
            m_intellisense_function.OnFontChanged += delegate (FontTTF _font)
            {
                UpdateStatusBarHeight(m_statusbar, m_intellisense_pos, m_intellisense_function);
            };

            m_statusOverwriteLabel.OnMouseLeftDoubleClick.DoEveryTime(delegate(float _x, float _y, eMouseButtons _buttons)
            {
                TextEditorManager.TheCodeEditor.ToggleOverwriteMode();
            });

            UpdateStatusBarHeight(m_statusbar, m_intellisense_pos, m_intellisense_function);
        }

        /// <summary>
        /// Height is the taller of the two labels' font height plus top and bottom margins: fonts
        /// of 14 and 16 with 2-pixel margins give max(18, 20) = 20. The result becomes both the
        /// bar's height and this panel's bottom margin. When neither label has a font nothing
        /// changes.
        /// </summary>
        private void UpdateStatusBarHeight(GUIBase _status, Label _pos, Label _func)
        {
            FontTTF font = _pos.Font;
            float height = 0.0f;
            if (font != null)
            {
                height = (font.FontHeight + GUILayout.CalculateValue(_pos.MarginTop, 0, 0, 1) + GUILayout.CalculateValue(_pos.MarginBottom, 0, 0, 1));
            }
            font = _func.Font;
            if (font != null)
            {
                height = Math.Max(font.FontHeight + GUILayout.CalculateValue(_func.MarginTop, 0, 0, 1) + GUILayout.CalculateValue(_func.MarginBottom, 0, 0, 1), height);
            }
            if (height > 0.0f)
            {
                GUIAlignmentInput newHeight = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel, false);
                // Each assignment is skipped when the value is already equal.
                if (!newHeight.Equals(_status.Height))
                {
                    _status.Height = newHeight;
                }
                if (!newHeight.Equals(this.MarginBottom))
                {
                    this.MarginBottom = newHeight;
                }
            }
        }

        /// <summary>
        /// Only gaining focus acts; losing focus on a scroll bar does nothing here.
        /// </summary>
        private void ScrollBar_SetFocus(bool _focus)
        {
            if (_focus)
            {
                IDE.WindowManager.SetActiveGadget(this, false, false);
            }
        }

        /// <summary>
        /// Tears down in order: listeners first so clearing the view notifies no one, then the view
        /// so its document subscriptions and manager registration go, then the completion window,
        /// pointer, style frames and global WindowManager hooks, and the base panel last.
        /// </summary>
        public override void Destroy()
        {
            OnDocumentViewSet = null;
            DocumentView = null; // unsubscribe event
            m_codeCompletion?.Destroy();
            // mouse cursor to default:
            RemoveCursor();

            Gutter.Destroy();
            CodeIndicatorLine.Destroy();
            CodeIndicatorArrow.Destroy();

            CodeFoldPlus.Destroy();
            CodeFoldPlusOver.Destroy();
            CodeFoldMinus.Destroy();
            CodeFoldMinusOver.Destroy();

            WindowManager.OnPostLayout -= TextEditorPanel_ProcessText;
            WindowManager.OnPostInput -= TextEditorPanel_ProcessInput;
            WindowManager.OnProcess -= TextEditorPanel_ProcessPlugins;

            base.Destroy();
        }

        /// <summary>
        /// Converts the display x to a character index on the line and returns empty when it lies
        /// past the line's end; otherwise returns the word found there. With _consumeExpression the
        /// text GetWordAtPosition reports before the word is prepended. A view must be attached.
        /// </summary>
        public string GetVariableNameAtPosition(int _line, int _displayX, bool _consumeExpression)
        {
            string wordbefore = string.Empty;

            FendaRen.Document doc = m_docView.GetDocument();

            int cursorpos = m_docView.DisplayXToCharPos( _displayX, _line );

            if (cursorpos > doc.GetLineLength(_line, false))
            {
                return string.Empty;
            }

            int wordstart;
            // Split the word into its parent objects (if any) & name of the correct code
            string variable = m_docView.GetWordAtPosition(_line, cursorpos, out wordbefore, out wordstart, true);

            // If we just want the variable name for a search
            if(_consumeExpression)
            {
                return wordbefore + variable;
            }

            return variable;
        }

        public int GetVisibleLineCount()
        {
            return MaxVisibleLines;
        }

        private static float GetBiasAdjustedLine(float _currentLine, int _firstVisibleLine, RenderData _renderData)
        {
            if (SolbeTec.Graphics.Desktop.Preferences.TextSelectionBias == false)
            {
                return _currentLine;
            }

            float relative_line = _currentLine - _firstVisibleLine;
            LineSpan? range = null;
            int closestlinedist = int.MaxValue;
            foreach (LineSpan span in _renderData.Selection.Spans)
            {
                int i = span.Line;
                // The distance is truncated to an integer, so any span less than one line away
                // counts as 0 and ends the search at once.
                int dist = (int)Math.Abs(relative_line - i);
                if (dist < closestlinedist)
                {
                    range = span;
                    if (dist == 0)
                    {
                        break;
                    }
                    closestlinedist = dist;
                }
            }
            if (range != null)
            {
                // Compares an integer span line with the fractional mouse line, so any position
                // with a fractional part goes on to the range checks.
                if (range.Value.Line !=  relative_line)
                {
                    float currentdist = relative_line - range.Value.Line;
                    if (currentdist < 0 && currentdist > -0.33f)
                    {
                        _currentLine++;
                    }
                    else if (currentdist >= 1 && currentdist < 1.33f)
                    {
                        _currentLine--;
                    }
                }
            }
            return _currentLine;
        }

        /// <summary>
        /// Maps a point in client space to a display x within the text and a document line. x drops
        /// the gutter and margin and adds the horizontal scroll; y adds the vertical scroll and
        /// divides by LineHeight. With gutter plus margin 40, no horizontal scroll, vertical scroll
        /// 45, 20-pixel lines and point (100, 30): x is 60, the line value is 3.75, visible row 3.
        /// The optional lineTopBot receives the row's top and bottom relative to the point, here
        /// -15 and 5.
        /// </summary>
        public void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine, point lineTopBot=null)
        {
            _cursorX = _gadgetX - (int)(GetGutterWidth(true) - m_scrollOffset.x);
            float adjustedline = (_gadgetY + m_scrollOffset.y) / LineHeight;
            if(adjustedline < 1)
            {
                // Positions above the panel give negative values; they are clamped to row 0.
                adjustedline = 0;
            }
            // check if mouse has been down
            if (((int)WindowManager.MouseButtons & (int)eMouseButtons.Left) > 0 && m_renderData != null && m_renderData.Selection != null && m_renderData.Selection.Spans.Count > 0)
            {
                // Bias applies only while the left button is held and a selection exists, which is
                // the case during a drag selection.
                adjustedline = GetBiasAdjustedLine(adjustedline, TopLine, m_renderData);
            }
            int fulllineoffset = (int)Math.Floor(adjustedline);
            int relativelineoffset = fulllineoffset - TopLine;
            // Rows inside the current render window map through render data, so folded regions are
            // skipped; rows outside it are converted by the view from the visible row index.
            if (m_renderData != null && relativelineoffset >= 0 && relativelineoffset < m_renderData.TextLines.Count)
            {
                _cursorLine = m_renderData.TextLines[relativelineoffset].LineNumber;
            }
            else
            {
                _cursorLine = m_docView.VisibleLineToTextLine(fulllineoffset);
            }
            if(lineTopBot != null)
            {
                float ypartialline = adjustedline - fulllineoffset;
                lineTopBot.x = -ypartialline * LineHeight;
                lineTopBot.y = lineTopBot.x + LineHeight;
            }
        }

        /// <summary>
        /// Maps a display x and document line to client-space pixels by adding the gutter width
        /// with margin and the layout's content offset and subtracting the scroll. For a line
        /// inside the render window y is its render index times LineHeight, shifted up by the top
        /// row's scrolled-off part: index 2, 20-pixel lines and scroll 45 give 40 - 5 = 35 plus the
        /// offset. Other lines use their document line number times LineHeight minus the scroll.
        /// </summary>
        public void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
        {
            rect offset = Layout.GetRelativeAreaRect(2);
            float gutterwidth = GetGutterWidth(true);

            _gadgetX = _cursorX + (int)Math.Floor(gutterwidth + offset.x - m_scrollOffset.x);
            float partialLineOffsetY = -(m_scrollOffset.y % LineHeight);

            int renderlineindex = -1;
            if(m_renderData != null)
            {
                renderlineindex = m_renderData.GetRenderLineIndex(_cursorLine);
            }

            if (renderlineindex >= 0)
            {
                _gadgetY = (int)Math.Floor(renderlineindex * LineHeight + partialLineOffsetY + offset.y);
            }
            else
            {
                _gadgetY = (int)Math.Floor((_cursorLine * LineHeight) - m_scrollOffset.y + offset.y);
            }
        }

        #region Event Callbacks
        /// <summary>
        /// Polls each gutter plugin every tick and requests one redraw as soon as any plugin
        /// reports it needs one; the remaining plugins are not asked that tick.
        /// </summary>
        protected void TextEditorPanel_ProcessPlugins(TimeSpan _delta)
        {
            var resource = AssociatedTab != null ? AssociatedTab.LookupResource : null;
            for (int i = 0; i < TextEditorManager.GutterPlugins.Count; i++)
            {
                IGutterPlugin plugin = TextEditorManager.GutterPlugins[i];
                if (plugin.RequiresRender(m_docView, resource))
                {
                    RequireRender = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Gets the width of the gutter.
        /// </summary>
        /// <param name="_withTextOffset">If true include the X offset from the gutter to the start of the text editor text area.</param>
        /// <returns>The width of the gutter in pixels.</returns>
        public float GetGutterWidth(bool _withTextOffset)
        {
            // m_gutterWidth holds the value from the last CalcGutterWidth call, which runs during
            // rendering; TextMargin is evaluated fresh on every call.
            float result = m_gutterWidth;
            if (_withTextOffset)
            {
                result += TextMargin;
            }
            return result;
        }

        float m_gutterWidth;

        /// <summary>
        /// Calculates the width of the visible gutter region.
        /// </summary>
        protected void CalcGutterWidth()
        {
            // Sums the border plus each plugin column of positive width and its spacing, or stays
            // 0 when ShowGutter is false. With border 1, plugins 16 and 12 wide and spacing 1 the
            // result is 1 + 16 + 1 + 12 + 1 = 31. When the breakpoint plugin is added, the
            // breakpoint area runs from 0 to the running total at that point.
            float gutterWidth = 0.0f;
            if (ShowGutter)
            {
                gutterWidth = GutterBorder.value;
                for (int i = 0; i < TextEditorManager.GutterPlugins.Count; i++)
                {
                    IGutterPlugin plugin = TextEditorManager.GutterPlugins[i];
                    int width = plugin.GetWidth(m_docView, DPIPixelToScreenConversion);
                    if(width > 0)
                    {
                        gutterWidth += width;
                        if (plugin.PluginType == eGutterPluginType.Breakpoint)
                        {
                            m_breakpointGutterArea.left = 0;
                            m_breakpointGutterArea.right = gutterWidth;
                        }
                        gutterWidth += GutterPluginSpacing.value;
                    }
                }
            }
            m_gutterWidth = gutterWidth;
        }

        /// <summary>
        /// Draws the gutter background, then, if render data exists, lets each plugin draw its cell
        /// on every rendered row, advancing x by each plugin's width plus spacing, and finally
        /// marks the caret's row with the indicator line and arrow frames.
        /// </summary>
        protected void RenderGutter(rect _gutterarea)
        {
            // draw the gutter background:
            Gutter.Frame.RenderFrame(_gutterarea.x, _gutterarea.y, _gutterarea.w, _gutterarea.h, Gutter.ContentColour);

            #region draw text editor controls bar icons
            if (m_renderData == null)
            {
                return;
            }

            float itemheight = LineHeight;

            // Rows start above the gutter top by the part of the first row already scrolled away:
            // a scroll of 45 with 20-pixel lines gives -5.
            float yoffset = _gutterarea.y - m_scrollOffset.y % itemheight;
            float origyoffset = yoffset;
            float xoffset = _gutterarea.left;
            float rowheight = LineHeight;
            rect pluginArea = new rect(0, 0, 0, rowheight, true);

            // Whole-row rectangle, narrower than the gutter by the border, passed to each plugin
            // alongside its own cell rectangle.
            rect gutterRect = new rect(_gutterarea.x, 0, _gutterarea.w - GutterBorder.value, rowheight, true);

            int linenumiter = 0;
            int arrowIndicatorline = -1;
            foreach (RenderData.TextLine doctextline in m_renderData.TextLines)
            {
                float currentoffset = GutterBorder.value;
                int linenum = doctextline.LineNumber;
                // Records the render index of the caret's row; it stays -1 when the caret is
                // outside the window, so no indicator is drawn.
                if (linenum == m_renderData.CursorLine)
                {
                    arrowIndicatorline = linenumiter;
                }
                gutterRect.y = yoffset;
                pluginArea.y = yoffset;
                for (int p = 0; p < TextEditorManager.GutterPlugins.Count; p++)
                {
                    IGutterPlugin plugin = TextEditorManager.GutterPlugins[p];
                    int width = plugin.GetWidth(m_docView, DPIPixelToScreenConversion);
                    pluginArea.x = xoffset + currentoffset;
                    pluginArea.w = width;
                    plugin.RenderLine(m_docView, linenum, pluginArea, gutterRect, doctextline.ReadOnly, doctextline.FoldedLines, DPIPixelToScreenConversion);
                    currentoffset += width + GutterPluginSpacing.value;
                }

                yoffset += itemheight;
                ++linenumiter;
            }

            // draw line indicator around the line the cursor is on
            if (arrowIndicatorline >= 0)
            {
                // do the arrow
                float arrowy = origyoffset + (arrowIndicatorline * itemheight);

                CodeIndicatorLine.Frame.RenderFrame(xoffset, arrowy, CodeIndicatorLine.Width.value, itemheight, CodeIndicatorLine.ContentColour);

                // Centres the arrow vertically in the row: a 20-pixel row and an 8-pixel arrow put
                // it 6 pixels down.
                arrowy += (itemheight - CodeIndicatorArrow.Height.value) * 0.5f;

                CodeIndicatorArrow.Frame.RenderFrame(xoffset, arrowy, CodeIndicatorArrow.Width.value, CodeIndicatorArrow.Height.value, CodeIndicatorArrow.ContentColour);
            }
            #endregion
        }

        /// <summary>
        /// Gaining focus makes this panel the text input source, starts blink processing and, after
        /// the next layout, may pan the workspace to show the window. If that pan happens while the
        /// left button is down, input is detached until the button is released and then attached
        /// again. Losing focus stops blink processing, and m_focused being false hides the caret.
        /// </summary>
        protected void TextEditorPanel_FocusEvent(bool _focus)
        {
            m_focused = _focus;
            m_cursorTimer = 0.0f;

            if (_focus)
            {
                TextEditorManager.SetInputSource(this, m_docView);

                WindowManager.OnProcess += TextEditorPanel_ProcessEvent;
                WindowManager.OnPostLayout += () =>
                {
                    // One-shot handler: it removes itself on its first call, so the pan check runs
                    // once per focus gain.
                    WindowManager.OnPostLayout.RemoveThis();
                    if (PanWindowIntoView())
                    {
                        if (SysFlags.HasFlag(eSystemFlags.Mouse_Left))
                        {
                            TextEditorManager.SetInputSource(null, null);
                            OnMouseUp += delegate (float _mx, float _my, eMouseButtons _buttons)
                            {
                                // Also one-shot; input returns to this panel on the first release
                                // after the pan.
                                OnMouseUp.RemoveThis();
                                TextEditorManager.SetInputSource(this, m_docView);
                            };
                        }
                    }
                };
            }
            else
            {
                WindowManager.OnProcess -= TextEditorPanel_ProcessEvent;
            }

            RequireRender = true;
        }

        /// <summary>
        /// F1 opens help for the word at the caret, passing whether Ctrl or Command is held; Menu
        /// opens the context menu at the caret. F9 toggles a breakpoint on the caret's line but
        /// returns false, the same result as for unhandled keys.
        /// </summary>
        protected bool TextEditorPanel_KeyDownEvent(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            if (_key == global::Core.CoreOS.Input.Key.F1)
            {
                ShowResourceHelp(true, (_modifiers & KeyModifiers.MODIFIER_COMMAND_OR_CONTROL) != 0, "F1");

                return true;
            }
            else if (_key == global::Core.CoreOS.Input.Key.F9)
            {
                ToggleBreakpoint();
            }
            else if (_key == global::Core.CoreOS.Input.Key.Menu)
            {
                ShowContextMenu(true);
                return true;
            }
            return false;
        }

        private void ToggleBreakpoint()
        {
            if(m_docView != null)
            {
                ToggleBreakpointAtLine(m_docView.CursorPos.Line);
            }
        }

        /// <summary>
        /// A breakpoint needs a document resource; with an associated tab, the tab must also be a
        /// text document whose type is not a fragment shader, vertex shader, note or None. Without
        /// a tab only the resource check applies. The toggle itself is the toggle_breakpoint
        /// command with file, resource, subresource and line.
        /// </summary>
        private void ToggleBreakpointAtLine(int lineNum)
        {
            if (m_docView != null)
            {
                FendaRen.Document doc = m_docView.GetDocument();
                bool canSetBreakpoint = doc.Resource != null;
                if (canSetBreakpoint && AssociatedTab != null)
                {
                    TextDocumentTabItem textDocument = AssociatedTab as TextDocumentTabItem;
                    canSetBreakpoint = textDocument != null &&
                                       textDocument.DocumentType != eDocumentType.FragmentShader &&
                                       textDocument.DocumentType != eDocumentType.VertexShader &&
                                       textDocument.DocumentType != eDocumentType.Note &&
                                       textDocument.DocumentType != eDocumentType.None;
                }

                if (canSetBreakpoint)
                {
                    Command.execute("toggle_breakpoint", doc.SourceFile, doc.Resource, doc.Subresource, lineNum);
                }
            }
        }

        /// <summary>
        /// Passes through to the render data; before the first render there is nothing to highlight
        /// and the call does nothing.
        /// </summary>
        public void HighlightWord(string _highlight, RegexOptions _options, bool _bInSelectionOnly = false)
        {
            if (m_renderData != null)
            {
                m_renderData.HighlightWord(_highlight, _options, _bInSelectionOnly);
            }
        }

        /// <summary>
        /// Resolves the word at the caret in priority order. A user function found by the code
        /// definition opens at its line and column; otherwise a project resource with that name
        /// opens in its editor; otherwise builtin symbols are handled by type. Functions, scripts,
        /// macros and unknown words show function help, resource, room and object symbols open
        /// their owner at the symbol, variables search object then room-instance properties, and
        /// any other type shows general help only when _bShowHelpHome is set.
        /// </summary>
        private void ShowResourceHelp(bool _bShowHelpHome, bool _ctrlPressed, string _method)
        {
            string word;
            string context;
            int lineNum;
            int charNum;
            string qualifier = string.Empty;

            // Try for a user defined function
            ResourceBase userFuncSource = GetResourceAtCursor(out word, out context);
            ResourceBase refRes = m_docView.GetDocument().CodeDef.FindUserFunction(word, ref qualifier, out lineNum, out charNum, out string dnDHash);
            if (refRes != null)
            {
                ResourceBase method;
                var refResId = ResourcesHelper.GetResourceIdsFromScriptPath(refRes, qualifier, out method);

                if (refResId != null)
                {
                    this.OpenResourcePreview(refResId, GetParentWindow(), lineNum, charNum, "", "", method, dnDHash);
                }

                return;
            }

            // Try for a resource reference
            if (userFuncSource != null)
            {
                OpenResourcePreview(userFuncSource, GetParentWindow());
                return;
            }

            // try for a builtin
            eSymbolType builtintype = word != null ? m_docView.IsBuiltinSymbol(word, context) : default(eSymbolType);

            switch (builtintype)
            {
                case eSymbolType.eFunction:     // do nothing else for these, for now
                case eSymbolType.eScript:
                case eSymbolType.eNone:
                case eSymbolType.eMacro:
                    // The event_inherited keyword jumps to the parent object's event when the
                    // modifier preference is off, or when it is on and Ctrl is held; if no parent
                    // event is found, function help is shown as for any other word.
                    if (word == "event_inherited" && ((!PreferencesManager.Get<bool>("machine.General Settings.Input.eventInheritedModifier", false)) || _ctrlPressed))
                    {
                        if (TryOpenParentEvent())
                        {
                            return;
                        }
                    }
                    Command.execute("show_function_help", word, _method);
                    break;
                case eSymbolType.eResource:
                case eSymbolType.ROOM:
                case eSymbolType.OBJECT:
                    {
                        int symbolLine;
                        int symbolColumn;
                        // The owner opens only when both an owning resource and a qualifier are
                        // found and that qualifier maps to resource ids; otherwise nothing opens.
                        var owningResource = m_docView.GetResourceForSymbol(builtintype, word, context, out string symbolInEditorQualifier, out symbolLine, out symbolColumn);
                        if (owningResource != null && !string.IsNullOrEmpty(symbolInEditorQualifier))
                        {
                            var ownerResId = ResourcesHelper.GetResourceIdsFromScriptPath(owningResource as ResourceBase, symbolInEditorQualifier, out var ownerMethod);
                            if (ownerResId != null)
                            {
                                OpenResourcePreview(ownerResId, GetParentWindow(), symbolLine, symbolColumn, word, symbolInEditorQualifier, ownerMethod);
                                return;
                            }
                        }
                        break;
                    }
                case eSymbolType.eVariable:
                    {
                        // The document's object and its parents are searched first; only when none
                        // declares the variable are room instance properties tried.
                        if (!TryOpenObjectVariable(m_docView.GetDocument().Resource as GMObject, word))
                        {
                            TryOpenInstanceVariable(word);
                        }
                        break;
                    }
                default:
                    if (_bShowHelpHome)
                    {
                        Command.execute("show_help");
                        IDE.SendHelpAnalytic(_method, word);
                    }
                    break;
            }
        }

        /// <summary>
        /// Walks from the object up its parent chain, checking declared properties then overridden
        /// properties at each level, and opens a search result on the first object whose list names
        /// the variable. A null object returns false at once.
        /// </summary>
        private bool TryOpenObjectVariable(GMObject _obj, string _variable)
        {
            if(_obj == null)
            {
                return false;
            }

            for(GMObject obj = _obj; obj != null; obj = obj.parentObjectId)
            {
                var props = obj.properties;
                if (props != null)
                {
                    foreach (var prop in props)
                    {
                        if (prop.varName == _variable)
                        {
                            SearchReplace.Open(new SearchReplace.Result { ObjectVariableName = _variable, resource = obj, type = SearchReplace.ResultType.OBJECT });
                            return true;
                        }
                    }
                }
                var overprops = obj.overriddenProperties;
                if (overprops != null)
                {
                    foreach (var overprop in overprops)
                    {
                        if (overprop.varName == _variable)
                        {
                            SearchReplace.Open(new SearchReplace.Result { ObjectVariableName = _variable, resource = obj, type = SearchReplace.ResultType.OBJECT });
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies only when editing a room whose subresource is a room instance: the instance's
        /// own properties are checked, then the object the instance is made from and its parent
        /// chain.
        /// </summary>
        private bool TryOpenInstanceVariable(string _variable)
        {
            FendaRen.Document doc = m_docView.GetDocument();
            ResourceBase res = doc.Resource;
            if (!(res is GMRoom))
            {
                return false;
            }
            if (!(doc.Subresource is GMRInstance inst))
            {
                return false;
            }
            var roominstprops = inst.properties;
            if (roominstprops != null)
            {
                foreach (var roominstprop in roominstprops)
                {
                    if (roominstprop.varName == _variable)
                    {
                        SearchReplace.Open(new SearchReplace.Result { ObjectVariableName = _variable, resource = res, subresource = inst, type = SearchReplace.ResultType.ROOM_INST_VAR });
                        return true;
                    }
                }
            }
            return TryOpenObjectVariable(inst.objectId, _variable);
        }

        /// <summary>
        /// Finds the event being edited in the object's event list by reference, asks the object
        /// adapter for the inherited version of it and opens the parent object's editor, at that
        /// event unless the full-screen events preference is set. Each missing piece returns false
        /// so the caller falls back to function help.
        /// </summary>
        private bool TryOpenParentEvent()
        {
            FendaRen.Document doc = m_docView.GetDocument();
            ResourceBase res = doc.Resource;
            ResourceBase evId = doc.Subresource;
            if (!(res is GMObject obj))
            {
                return false;
            }
            if (obj.eventList == null)
            {
                return false;
            }
            // Casting both sides to object forces a reference comparison rather than any
            // overloaded equality.
            var evt = obj.eventList.FirstOrDefault(x => (object)x == (object)evId);
            if (evt == null)
            {
                return false;
            }
            var evtInherited = obj.adapter<GMObjectAdapter>().FindInheritedEvent(evt, out var parentObj);
            if (evtInherited == null)
            {
                return false;
            }

            if (PreferencesManager.Get<bool>("cloud.Text Editors.OpenObjectEventsFullScreen", false))
            {
                Command.execute("open_object_editor", parentObj);
            }
            else
            {
                Command.execute("open_object_editor", parentObj, evtInherited);
            }
            return true;
        }

        /// <summary>
        /// Returns the project resource whose name equals the word at the caret, looked up only
        /// when the word has no context. The word and context are returned either way, and both are
        /// null when no view is attached.
        /// </summary>
        private ResourceBase GetResourceAtCursor(out string _wordAtCursor, out string _context)
        {
            string wordAtCursor = null;
            string context = null;
            ResourceBase userFuncRes = null;
            // get word at cursor:
            if (m_docView != null)
            {
                wordAtCursor = m_docView.GetWordAtCursor(out context);

                // get source of whatever that word might be:
                if (wordAtCursor != null && string.IsNullOrEmpty(context))
                {
                    userFuncRes = ProjectManager.Current?.FindResourceByName(wordAtCursor);
                }
            }

            _wordAtCursor = wordAtCursor;
            _context = context;
            return userFuncRes;
        }

        /// <summary>
        /// Adds a show-resource entry when the word names a resource and the parent window sits in
        /// a workspace chain, otherwise a function-help entry for any word. For GML documents with
        /// conversion allowed it adds a breakpoint toggle and a convert-to-visual entry, the latter
        /// inactive when the view is not editable. A view must be attached.
        /// </summary>
        public void AddMenuOptions(ContextMenu _menu)
        {
            // Backup: Check if we were actually over a resource too
            string wordAtCursor;
            string context;
            ResourceBase backupRes = GetResourceAtCursor(out wordAtCursor, out context);

            if (backupRes != null)
            {
                if (IDE.WindowManager.FindParentChain(GetParentWindow()) != null)
                {
                    _menu.AddSeparator();
                    _menu.AddLocalisedEntry("CodeWindow_Menu_ShowResource", null, "F1", delegate ()
                    {
                        OpenResourcePreview(backupRes, GetParentWindow());
                    });
                }
            }
            else if (wordAtCursor != null)
            {
                _menu.AddSeparator();
                _menu.AddLocalisedEntry("CodeWindow_Menu_Help", null, "F1", delegate ()
                {
                    Command.execute("show_function_help", wordAtCursor, "menu");
                });
            }
            string extension = DocumentView.GetDocument().CodeDef.m_extension;
            // The extension is compared case-insensitively, so GML and gml both qualify.
            if (extension != null && extension.ToLower() == "gml")
            {
                if (AllowConvertToDnD)
                {
                    _menu.AddSeparator();
                    _menu.AddLocalisedEntry("Breakpoint_MenuToggle", null, "F9", ToggleBreakpoint);
                    _menu.AddSeparator();
                    MenuEntry convertButton = _menu.AddLocalisedEntry("TextEditorPanel_ConvertToGMLVisual", delegate ()
                    {
                        FendaRen.Document doc = DocumentView.GetDocument();
                        ConvertScriptToDnD(this, doc.SourceFile, doc.Resource, doc.Subresource, IDE.WindowManager.FindContainingWorkspace(this));
                    });
                    if (!DocumentView.Editable)
                    {
                        convertButton.Active = false;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the resource, then closes every tab showing the document. In the close callback
        /// the resource is marked as visual and a project save is requested; only when some tab was
        /// actually closed is the document reopened.
        /// </summary>
        private static void ConvertScriptToDnD(GUIBase _panel, string _document, ResourceBase _resourceId, ResourceBase _subresourceId, TabItem _workspace)
        {
            if (_resourceId == null)
            {
                return;
            }

            _resourceId.Save();
            DocumentTabItem.CloseTabs(_document, (bool _closedAny) =>
            {
                ResourcesHelper.SetDnD(_resourceId, _subresourceId, true);
                FileIO.RequestProjectSave();
                if (!_closedAny)
                {
                    // script is already saved to disk at this point
                    return;
                }
                // Prefers the panel's own document window; when the panel is not inside one, an
                // editor window is found or created in the given workspace.
                DocumentWindow window = _panel.GetParentWindow() as DocumentWindow ?? DocumentWindow.FindOrCreateEditorWindow(out _, _workspace, false);
                window?.OpenDocumentTab(_resourceId, _subresourceId, _document);
            });
        }

        /// <summary>
        /// While debugging, scripts go to the debugger's source view and objects, timelines and
        /// rooms open nothing. Otherwise, in a full-screen document window scripts and shaders open
        /// as tabs and jump to the 1-based line and column. If the resource is this tab's own
        /// script, only the caret moves. In all other cases a search result with zero-based
        /// position is handed to the resource type's default editor command.
        /// </summary>
        private void OpenResourcePreview(ResourceBase _res, GUIBase _parentWin, int _line = -1, int _column = -1, string _word = "", string _script = "", ResourceBase _subId = null, string _dndHash = null)
        {
            if (IDE.Debugging)
            {
                switch (_res)
                {
                    case GMScript script:
                        // The debugger source view is only asked when a handler is listening; the
                        // method returns for scripts either way.
                        if (DebuggerManager.OnViewSource != null)
                        {
                            DebuggerManager.ViewSource(new ScriptLocation(script, null, -1), false);
                        }
                        return;
                    case GMObject _:
                    case GMTimeline _:
                    case GMRoom _:
                        return;
                }
            }

            var dwindow = _parentWin as DocumentWindow;
            if (dwindow != null && dwindow.IsFullscreen())
            {
                GMScript rscript = _res as GMScript;
                GMShader rshader = _res as GMShader;
                TextDocumentTabItem newtab = null;
                if (rscript != null)
                {
                    newtab = (object)dwindow.ShowOrAddScriptTab( rscript ) as TextDocumentTabItem;
                }
                else if (rshader != null)
                {
                    newtab = (object)dwindow.ShowOrAddShaderTabs( rshader ) as TextDocumentTabItem;
                }
                if (newtab != null)
                {
                    DocumentView panel = newtab.GetDocument();
                    if (panel != null)
                    {
                        if (_line != -1 && _column != -1)
                        {
                            panel.GotoPositionInEditor(_word, _line - 1, _column - 1);
                        }
                    }
                }
                if (newtab != null)
                {
                    return;
                }
            }
            // Reopening is skipped only for a script already shown in this tab; the caret moves
            // there when both line and column are given.
            if (AssociatedTab != null && AssociatedTab.AssociatedResource == _res && _res is GMScript)
            {
                // if were just going to the view we're already looking at, just show the line we're on:
                if(_column != -1 && _line != -1)
                {
                    m_docView.GotoPositionInEditor(_word, _line - 1, _column - 1);
                }
            }
            else
            {
                SearchReplace.Result res = new SearchReplace.Result();
                res.subresource = _subId;
                res.script = _script;
                res.lineNum = _line > 0 ? _line - 1 : _line;
                res.charNum = _column > 0 ? _column - 1 : _column;
                res.matched = _word;
                res.parentChain = _parentWin;
                res.DnDHash = _dndHash;

                // The editor command is looked up by the resource's runtime type name; when the
                // type has none, nothing opens.
                string resEditorCommand = IDEAssetData.GetData(_res.GetType().Name)?.defaultEditorCommand;

                if (!string.IsNullOrEmpty(resEditorCommand))
                {
                    var resList = new List<ResourceBase>() { _res };
                    Command.execute(resEditorCommand, resList, res);
                }
            }
        }

        /// <summary>
        /// Stores the screen position for the click-versus-drag checks on release and toggles the
        /// fold under the pointer, using the id set by the last mouse move.
        /// </summary>
        protected void TextEditorPanel_MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_mouseDownPos.x = WindowManager.MouseX;
            m_mouseDownPos.y = WindowManager.MouseY;
            if (HighlightedFoldId != -1)
            {
                m_docView.ToggleFold(HighlightedFoldId);
            }
        }

        /// <summary>
        /// Acts on the button that was down and has just been released. Right opens the context
        /// menu at the pointer. Middle looks up help for the word at the caret if the pointer moved
        /// at most one pixel and the release is on the caret's line. Left toggles the caret line's
        /// breakpoint when release and press both fall in the breakpoint column strip and the press
        /// was on the caret's line.
        /// </summary>
        protected void TextEditorPanel_MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right && ((_buttons & eMouseButtons.Right) == 0))
            {
                ShowContextMenu(false);
            }
            else if ((SysFlags & eSystemFlags.Mouse_Middle) == eSystemFlags.Mouse_Middle && (_buttons & eMouseButtons.Middle) == 0)
            {
                // don't go to definition if we're dragging
                float mousedownX = Math.Abs(m_mouseDownPos.x - WindowManager.MouseX);
                float mousedownY = Math.Abs(m_mouseDownPos.y - WindowManager.MouseY);

                if (mousedownX <= 1.0f && mousedownY <= 1.0f)
                {
                    // The release point is converted to child space before ClipPosToCursorPos,
                    // which works in client coordinates.
                    this.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
                    int cursorx;
                    int cursorline;

                    ClipPosToCursorPos((int)_mousex, (int)_mousey, out cursorx, out cursorline);
                    if (m_docView.CursorPos.Line == cursorline)
                    {
                        ShowResourceHelp(false, KeyboardShortcutManager.IsComboPressed(KeyboardShortcutManagerHelper.KeyStrings.Control, false, true), "MiddleClick");
                    }
                }
            }
            else if ((SysFlags & eSystemFlags.Mouse_Left) == eSystemFlags.Mouse_Left && (_buttons & eMouseButtons.Left) == 0)
            {
                // The release x must lie from 40 pixels past the column's left edge to 24 past its
                // right edge.
                if (_mousex >= m_breakpointGutterArea.left + 40 && _mousex <= m_breakpointGutterArea.right + 24) // +40 to stop collision with lint 
                {
                    this.Layout.ConvertScreenPositionToRelative(m_mouseDownPos.x, m_mouseDownPos.y, out float startX, out float startY);
                
                    if (startX >= m_breakpointGutterArea.left && startX <= m_breakpointGutterArea.right + 24)
                    {
                        // first position must be within breakpoint gutter
                        this.Layout.ConvertRelativePositionToChildSpace(startX, startY, out _mousex, out _mousey);

                        // The line is taken from where the press started, not where it was
                        // released.
                        ClipPosToCursorPos((int)_mousex, (int)_mousey, out int cursorx, out int cursorline);

                        int linenum = m_docView.CursorPos.Line;
                        if (cursorline == linenum)
                        {
                            ToggleBreakpoint();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Present a context menu based either on the mouse position or at the text cursor position.
        /// </summary>
        /// <param name="atTextCursor">If true, use the text cursor position.</param>
        private void ShowContextMenu(bool atTextCursor)
        {
            // The document option disables the menu entirely, for both mouse and keyboard
            // requests.
            if (!m_docView.GetDocument().Options.EnableContextMenu)
            {
                return;
            }

            int x;
            int y;
            if (atTextCursor)
            {
                int clipx;
                int clipy;
                CursorPosToClipPos(m_docView.CursorPos.DisplayX, m_docView.CursorPos.Line, out clipx, out clipy);
                // At the caret the menu opens in desktop coordinates one line below the caret's
                // top, so it does not cover the caret's line.
                x = (int)AbsoluteClipRect.x + clipx;
                y = (int)(AbsoluteClipRect.y + clipy + LineHeight);
            }
            else
            {
                x = WindowManager.MouseX;
                y = WindowManager.MouseY;
            }

            // A context menu attached to this gadget takes precedence over the shared one
            // TextEditorManager shows.
            if (ContextMenu == null)
            {
                TextEditorManager.ShowContextMenu(x, y, m_docView, this);
            }
            else
            {
                ContextMenu.ActivateMenuAtDesktopPos(x, y, this, false, -1); //activate own custom menu if already has one
            }
        }

        /// <summary>
        /// Pushes the I-beam pointer once and keeps its id so RemoveCursor pops exactly that entry;
        /// further calls while it is pushed do nothing.
        /// </summary>
        private void SetCursor()
        {
            if (m_cursorID == -1)
            {
                Colour lightDark = (StyleManager.DefaultBGColour * (1.0f - ContentColour.alphaf)) + (ContentColour * ContentColour.alphaf);
                float brightness = lightDark.redf * 0.299f + lightDark.greenf * 0.587f + lightDark.bluef * 0.114f;
                bool dark = brightness > 0.5f;
                string cursorImageName = dark ? CursorBlackImageName : CursorImageName;
                m_cursorID = IDE.WindowManager.PushCursor(global::Core.CoreOS.Graphics.MouseCursor.IBeam);
            }
        }

        /// <summary>
        /// Pops the pushed pointer by id and resets the id to -1, so a call with nothing pushed
        /// does nothing.
        /// </summary>
        private void RemoveCursor()
        {
            if (m_cursorID != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);

                m_cursorID = -1;
            }
        }

        protected void TextEditorPanel_MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            RemoveCursor();
        }

        /// <summary>
        /// While the pointer is over the panel with a view attached: converts to text-client
        /// coordinates, shows the I-beam only over the text area outside the selection, and when
        /// fold regions are shown works out which fold-start marker, if any, is under the pointer
        /// to set HighlightedFoldId.
        /// </summary>
        protected void TextEditorPanel_MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((SysFlags & eSystemFlags.MouseIn) != 0 && m_docView != null)
            {
                bool mouseInSelection = false;

                rect client = this.Layout.GetRelativeAreaRect( 2 );
                rect contentrect = RelativeContentRect;

                // do the editor stuff
                //transform window coordinates to client coords:
                int x_rel = (int)Math.Floor(_mousex - client.x - contentrect.x);
                int y_rel = (int)Math.Floor(_mousey - client.y - contentrect.y);

                float gutterSize = GetGutterWidth(true);
                if (x_rel >= gutterSize && x_rel < client.w && y_rel >= 0 && y_rel < client.h)
                {
                    int cursorx;
                    int cursorline;

                    ClipPosToCursorPos(x_rel, y_rel, out cursorx, out cursorline);

                    // The flag is true when the position is outside the selection; over selected
                    // text the normal pointer is restored.
                    mouseInSelection = !m_docView.PositionInSelection(cursorx, cursorline);
                }

                if (mouseInSelection)
                {
                    SetCursor();
                }
                else
                {
                    RemoveCursor();
                }

                if (m_renderData != null && m_renderData.ShowFoldRegions)
                {
                    int foldId = -1;

                    // Fold hit test: x relative to the gutter's right edge, y moved down by the
                    // scrolled-off part of the top row so dividing by LineHeight gives the render
                    // row. With y 30, scroll 45 and 20-pixel lines, (30 + 5) / 20 gives row 1.
                    // Only rows that start a region match, within the fold margin plus fold width,
                    // 12 pixels by default.
                    float foldx = x_rel - (int)GetGutterWidth(false);
                    float foldy = y_rel + m_scrollOffset.y % LineHeight;

                    float foldwidth = FoldAreaMargin.value + FoldAreaWidth.value;

                    int lineIndex = (int)(foldy / LineHeight);
                    if (lineIndex >= 0 && lineIndex < m_renderData.TextLines.Count)
                    {
                        RenderData.TextLine line = m_renderData.TextLines[lineIndex];
                        if (line.FoldRegionId >= 0 && line.bFoldStart && foldx >= 0 && foldx < foldwidth)
                        {
                            foldId = line.FoldRegionId;
                        }
                    }
                    HighlightedFoldId = foldId;
                }
            }
        }

        protected void TextEditorPanel_ProcessEvent(TimeSpan _deltatime)
        {
            // Runs only while focused and only when blinking is enabled. The timer advances by the
            // frame time modulo a full cycle, and a redraw is requested only when the caret's
            // visibility flips: with 500 ms halves, 480 + 40 = 520 hides the caret and redraws.
            float blinkTimeMS = BlinkTimeMS;
            if (blinkTimeMS < float.MaxValue)
            {
                // this is a bit hideous, but computing a previous value and render if it has changed seems safest for now, equally could call render every tick...
                bool prevCursor = DrawCursor();
                // restart blink on application restore
                if (DesktopManager.IsApplicationBackground())
                {
                    // Pinning the timer at a full cycle hides the caret; the next foreground tick
                    // wraps it to just that frame's delta, starting a new visible phase.
                    m_cursorTimer = blinkTimeMS * 2;
                }
                else
                {
                    m_cursorTimer = (m_cursorTimer + (float)_deltatime.TotalMilliseconds) % (blinkTimeMS * 2);
                }
                if (prevCursor != DrawCursor())
                {
                    RequireRender = true;
                }
            }
        }

        protected bool DrawCursor()
        {
            // Visible during the first half of each cycle and only while focused.
            return ( m_focused && m_cursorTimer < BlinkTimeMS );
        }

        protected void TextEditorPanel_ProcessInput()
        {
            // After each input pass the completion window is placed using the current render data,
            // line height, gutter width with margin, scroll offset and visible row range.
            m_codeCompletion?.UpdateCodeCompletion(m_renderData, LineHeight, GetGutterWidth(true), m_scrollOffset, TopLine, GetVisibleLineCount());
        }

        /// <summary>
        /// After layout, copies the style's background colour into ContentColour when it differs,
        /// refreshes the visible line count that sizes the scroll area, and updates the status bar.
        /// </summary>
        protected void TextEditorPanel_ProcessText()
        {
            if (m_docView != null)
            {
                FendaRen.ITextStyleConfig styleconfig = m_docView.GetStyleData();
                if (styleconfig != null && ContentColour.Value != styleconfig.BackgroundColour.Value)
                {
                    ContentColour = styleconfig.BackgroundColour;
                }
                m_visibleLineCount = m_docView.GetVisibleLineCount();
                UpdateIntellisenseStatusBar( m_docView );
            }
        }

        /// <summary>
        /// Order matters: render data and plugin positions first, then the gutter width, then tab
        /// lines, current-line highlight, fold points and text, with the gutter drawn last over any
        /// text scrolled horizontally beneath it.
        /// </summary>
        protected void TextEditorPanel_Render(TimeSpan _deltatime, rect _contentArea)
        {
            ResourceBase res = AssociatedTab != null ? AssociatedTab.LookupResource : null;
            // prepare the renderdata:
            if (m_docView != null)
            {
                // Asks for one line beyond MaxVisibleLines so a partly shown row at the bottom is
                // filled.
                m_renderData = m_docView.GetRenderData(TopLine, MaxVisibleLines+1);
                if (ShowGutter)
                { 
                    // update plugin positions
                    float xoffset = GutterBorder.value;
                    float absXOffset = _contentArea.left;
                    foreach(IGutterPlugin plugin in TextEditorManager.GutterPlugins)
                    {
                        // Every plugin, including those of zero width, advances x by its width
                        // plus spacing, and each receives its absolute screen x.
                        int width = plugin.GetWidth(m_docView, DPIPixelToScreenConversion);
                        float absPluginArea = absXOffset + xoffset;
                        plugin.Setup(m_docView, res, absPluginArea);
                        xoffset += width + GutterPluginSpacing.value;
                    }
                }
            }

            // render content
            CalcGutterWidth();
            // CalcGutterWidth has just run, so this width reflects the plugins measured in this
            // frame.
            float gutterwidth = GetGutterWidth(false);
            float offset = gutterwidth + TextMargin;
            point TextOffset = null;
            if (m_renderData != null)
            {
                // Tab width in pixels, e.g. four spaces of 8 pixels give 32.
                float tabwidth = m_renderData.StyleConfig.SpaceWidth * m_renderData.TabSize;
                bool drawcursor = DrawCursor();
                int firstline = TopLine;

                // Text origin: past the gutter and margin, shifted left by the horizontal scroll
                // and up by the scrolled-off part of the top row.
                TextOffset = new point(_contentArea.x + offset - m_scrollOffset.x, _contentArea.y - m_scrollOffset.y % LineHeight);

                // Draw Tab Lines
                Colour col = m_renderData.StyleConfig.TabLinesColour;
                // Tab guide lines are skipped when their colour value is 0 or the option is off;
                // otherwise one is drawn every tab width from the first tab stop while x stays
                // within the content width.
                if (col.Value != 0 && m_renderData.ShowTabLines)
                {
                    rect tabline = new rect(tabwidth, _contentArea.y, 1, _contentArea.h, true);
                    tabline.x += TextOffset.x;

                    while (tabline.x <= _contentArea.w)
                    {
                        TextRenderer.DrawRect(tabline, col);
                        tabline.x += tabwidth;
                    }
                }

                // draw the current line highlight:
                if (DrawCurrentLineHighlight)
                {
                    // The highlight is drawn only when the caret's render row lies from 0 to
                    // MaxVisibleLines.
                    int renderCursorLine = m_renderData.CursorRenderLine;
                    if (renderCursorLine >= 0 && renderCursorLine <= MaxVisibleLines)
                    {
                        TextRenderer.DrawRect(new rect(_contentArea.x + offset, _contentArea.y - m_scrollOffset.y % LineHeight + (renderCursorLine * LineHeight), _contentArea.w, LineHeight, true), m_renderData.StyleConfig.CurrentLineColour);
                        // keep track of where our current line offset is...
                        m_currentLineOffset = ((renderCursorLine + firstline) * LineHeight) - m_scrollOffset.y;
                    }
                }

                if (m_renderData != null && m_renderData.ShowFoldRegions)
                {
                    RenderFoldPoints(_contentArea, gutterwidth, _contentArea.y - m_scrollOffset.y % LineHeight);
                }

                TextRenderer.DrawText(m_renderData, TextOffset, tabwidth, m_renderData.StyleConfig, drawcursor, eFontAlign.Middle);
            }

            if (gutterwidth > 0)
            {
                rect gutterarea = new rect(_contentArea);
                gutterarea.w = gutterwidth;
                RenderGutter(gutterarea);
            }
        }

        /// <summary>
        /// Draws the fold column: a vertical guide through its centre, then per rendered row a plus
        /// or minus marker where a region starts, or a one-pixel tick at the bottom of rows inside
        /// a region. Hovering an expanded region also paints its full extent in the margin and
        /// current-line colours.
        /// </summary>
        protected void RenderFoldPoints(rect _contentArea, float panelx, float _topy)
        {
            if (m_renderData == null)
            {
                return;
            }

			float dpi_multiplier = GUILayout.DPIPixelToScreenConversion;
			float size = FoldAreaWidth.value;
            float imageSize = CodeFoldPlus.Height.value;
            float margin = FoldAreaMargin.value;

            float offsety = _topy;
            float offsetx = panelx + margin;

			int lines = m_renderData.TextLines.Count;

            // Guide x is the column start plus half its width rounded down: an 11-pixel column
            // puts it 5 pixels in.
            float xpos = offsetx + (float)Math.Floor(size / 2);
            float linewidth = Math.Max(1.0f, 1.0f * dpi_multiplier);


            // The guide runs the height of the rendered rows but no further than the page.
            float lineY = Math.Min(VerticalPageSize, lines*LineHeight);
            float highlightwidth = offsetx + size - xpos;
            Scene.DrawQuad(xpos, 0, linewidth, lineY, FoldLineColour);
            for (int i = 0; i < m_renderData.TextLines.Count; ++i)
            {
                RenderData.TextLine line = m_renderData.TextLines[i];
                if (line.FoldRegionId >= 0)
                {
                    GUIStyle foldCell;
                    float relativey;
                    
                    bool highlight = HighlightedFoldId == line.FoldRegionId;
                    if (line.bFoldStart)
                    {
                        if (highlight && !line.bCollapsed)
                        {
                            // Finds the first rendered row whose line is at or past the region's
                            // end; the highlight spans from the start row through that row, so a
                            // start at index 2 ending at index 6 covers 5 rows. If the end is not
                            // rendered, the highlight runs to the bottom of the page.
                            int nextCollapsed = m_renderData.TextLines.FindIndex( i, ( RenderData.TextLine _tl ) => { return _tl.LineNumber >= line.RegionEndLine ; } );
                            float requiredHeight = 0;
                            if (nextCollapsed < 0)
                            {
                                // we could either collapse or be at the EOF
                                requiredHeight = VerticalPageSize - offsety;
                            }
                            else
                            {
                                requiredHeight = (nextCollapsed - i + 1) * LineHeight;
                            }
                            Scene.DrawQuad(panelx, offsety, size + margin, requiredHeight, FoldMarginColour);
                            Scene.DrawQuad(offsetx + size, offsety, _contentArea.w, requiredHeight, m_renderData.StyleConfig.CurrentLineColour);
                            Scene.DrawQuad(xpos, offsety, linewidth, requiredHeight, FoldLineActiveColour);
                        }

                        // Marker image centred in the row and truncated to a whole pixel.
                        relativey = (int)(offsety + ((LineHeight - imageSize) / 2));
                        if (line.bCollapsed)
                        {
                            foldCell = highlight ? CodeFoldPlusOver : CodeFoldPlus;
                        }
                        else
                        {
                            foldCell = highlight ? CodeFoldMinusOver : CodeFoldMinus;
                            // clear the folding marker background...
                            Colour markerclearcolour = highlight? FoldMarginColour : m_renderData.StyleConfig.BackgroundColour;
                            Scene.DrawQuad(offsetx, relativey, size, imageSize, markerclearcolour);
                        }
                        foldCell.Frame.RenderFrame(offsetx, relativey, size, imageSize, foldCell.ContentColour);
                    }
                    else
                    {
                        Colour linecolour = highlight ? FoldLineActiveColour : FoldLineColour;
                        Scene.DrawQuad(xpos, offsety + LineHeight - 1, highlightwidth, 1, linecolour);
                    }
                }
                offsety += LineHeight;
            }
        }

        /// <summary>
        /// A refresh only needs a redraw and a relayout; no line counts are recomputed.
        /// </summary>
        protected void TextEditorPanel_OnDocumentRefresh()
        {
            RequireRender = true;
            DirtyLayout();
        }

        /// <summary>
        /// Edits can add or remove lines, so the visible count is refreshed before requesting the
        /// redraw and relayout.
        /// </summary>
        protected void TextEditorPanel_OnDocumentChanged(DocumentView _view)
        {
            if (m_docView != null)
            {
                m_visibleLineCount = m_docView.GetVisibleLineCount();
            }

            RequireRender = true;
            DirtyLayout();
        }

        /// <summary>
        /// Adds or strips a single leading asterisk on the tab label, checking first so repeated
        /// notifications do not stack: a label main becomes *main when modified and main again when
        /// saved.
        /// </summary>
        protected void TextEditorPanel_OnDocumentModifiedStateChanged(FendaRen.Document _doc, bool _bModified)
        {
            if (AssociatedTab != null)
            {
                string label = AssociatedTab.Label;

                if (_bModified && !AssociatedTab.Label.StartsWith("*"))
                {
                    AssociatedTab.Label = "*" + label;
                }
                else if (!_bModified && AssociatedTab.Label.StartsWith("*"))
                {
                    AssociatedTab.Label = label.Substring(1, label.Length - 1);
                }
            }
        }

        protected void TextEditorPanel_OnSelectionChanged(DocumentView _docView)
        {
            RequireRender = true;
        }

        /// <summary>
        /// Keeps the same document line at the top after a fold changes: the first rendered line is
        /// mapped to its new visible index and the scroll set to that index times LineHeight plus
        /// the old partial-row remainder. A top line that becomes visible index 30, with 20-pixel
        /// lines and a 5-pixel remainder, gives 605. Nothing happens before the first render.
        /// </summary>
        protected void TextEditorPanel_OnFoldStateChanged()
        {
            if (m_renderData != null && m_renderData.TextLines.Count > 0)
            {
                // check the first line
                m_visibleLineCount = m_docView.GetVisibleLineCount();
                int top = m_renderData.TextLines[0].LineNumber;
                int idx = m_docView.GetVisibleLineIndex(top);

                float partialLineOffset = m_scrollOffset.y % LineHeight;
                m_scrollOffset.y = idx * LineHeight + partialLineOffset;
            }
        }

        /// <summary>
        /// Requests a redraw and relayout, restarts the blink so the caret shows at once, then
        /// scrolls to the caret. When the content area has no height yet, the scrolling waits for
        /// the next post-layout through a one-shot handler.
        /// </summary>
        protected void TextEditorPanel_OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
        {
            RequireRender = true;
            DirtyLayout();
            // reset the blink when the cursor moves
            m_cursorTimer = 0;

            if (AbsoluteContentRect.h == 0.0f)
            {
                WindowManager.OnPostLayout += delegate ()
                {
                    // make sure the text editor's client rect is sorted out before we try and bound it.
                    WindowManager.OnPostLayout.RemoveThis();
                    HandleCursorMoved(_args);
                };
            }
            else
            {
                HandleCursorMoved(_args);
            }
        }

        /// <summary>
        /// Scrolls by whole lines: a direction of -2 with 20-pixel lines moves the view 40 pixels
        /// up.
        /// </summary>
        protected void TextEditorPanel_OnScroll(float _direction)
        {
            RequireRender = true;
            DirtyLayout();
            // jump one line at a time
            float newscrollpos = VerticalScrollValue + LineHeight * _direction;
            Scroll(SolbeTec.GUI.eGUIDirection.Vertical, newscrollpos);
        }

        /// <summary>
        /// Adjusts vertical then horizontal scroll so the caret is visible, updates the status bar
        /// position text and finally pans the workspace if needed. Mouse clicks restore the clicked
        /// line's earlier screen offset; go-to moves to an off-screen line either centre it for
        /// ctrl-click or place it two lines from the top for find; other moves scroll only as far
        /// as needed. Scrolling is skipped while the content area has no height.
        /// </summary>
        protected void HandleCursorMoved(CursorMovedArgs _args)
        {
            if (m_docView == null)
            {
                return;
            }

            if (m_renderData == null)
            {
                // Builds render data if no render has happened yet, so the row lookup below has
                // lines to search.
                m_renderData = m_docView.GetRenderData(TopLine, MaxVisibleLines+1);
            }

            int firstline = TopLine;
            bool fontConfigured = RelativeContentRect.h != 0.0f;

            int renderlineindex = m_renderData.TextLines.FindIndex(( RenderData.TextLine _tl ) => { return _tl.LineNumber == _args.Line; });

            // Index among visible lines, taken from the render window when the line is there,
            // otherwise computed by the view.
            int visiblelinenum = renderlineindex >= 0 ? (firstline + renderlineindex) : m_docView.GetVisibleLineIndex(_args.Line);

            // scroll the line in/out of view
            if(fontConfigured)
            {
                if (_args.MoveType == CursorMovedArgs.eMoveType.MouseClick)
                {
                    m_scrollOffset.y = (visiblelinenum * LineHeight) - m_currentLineOffset;
                }
                else
                {
                    if (renderlineindex < 0 && (_args.MoveType == CursorMovedArgs.eMoveType.CtrlClickGoto || _args.MoveType == CursorMovedArgs.eMoveType.FindAndGoto))
                    {
                        // scroll visible line to middle or top of view:
                        if (_args.MoveType == CursorMovedArgs.eMoveType.CtrlClickGoto)
                        {
                            int goToLine = Math.Min((visiblelinenum - MaxVisibleLines / 2) + 1, (visiblelinenum - 1));

                            m_scrollOffset.y = goToLine * LineHeight;
                        }
                        else
                        {
                            int goToLine = Math.Max(visiblelinenum - 2, 0);
                            m_scrollOffset.y = goToLine * LineHeight;
                        }
                    }
                    else
                    {
                        // A negative top means the line is above the view, so the scroll moves up
                        // by that amount; a negative end means its bottom is past the page, so it
                        // moves down by the overrun. With a 300-pixel page, 20-pixel lines and the
                        // line at 290, the end is 300 - 310 = -10 and the scroll grows by 10.
                        float pixelY = (visiblelinenum * LineHeight) - m_scrollOffset.y;
                        float pixelYEnd = VerticalPageSize - (pixelY + LineHeight);
                        if (pixelY < 0)
                        {
                            m_scrollOffset.y += pixelY;
                        }
                        else if (pixelYEnd < 0)
                        {
                            m_scrollOffset.y -= pixelYEnd;
                        }
                    }
                }
                // Matches TotalScrollAreaRect's height: 100 visible lines of 20 pixels on a
                // 300-pixel page allow up to 2040 - 300 = 1740, and short documents clamp to 0.
                float maxscroll = Math.Max(0, ( m_visibleLineCount + 2) * LineHeight - VerticalPageSize);
                m_scrollOffset.y = SolbeTec.Core.Utils.MathHelper.Clamp(m_scrollOffset.y, 0.0f, maxscroll);
            }

            // for display x...
            float gutterwidth = GetGutterWidth(true);
            // convert global screen coordinates to local client
            if(fontConfigured)
            {
                // Text area width: the clip width less the gutter and, when enabled, the vertical
                // scroll bar, converted into child space.
                float itemwidth = RelativeClipRect.w - gutterwidth;
                ScrollBar verticalbar = ScrollBars[0];
                if (verticalbar != null && !verticalbar.Disabled)
                {
                    itemwidth -= ScrollBars[0].RelativeContentRect.w;
                }
                itemwidth = Layout.ConvertRelativeValueToChildSpace(itemwidth);

                // Left of the view, the scroll moves back so the caret sits
                // CursorHorizontalIncrement of the width from the left edge, never below 0. Right
                // of it, the target is the larger of the scroll width less gutter and the caret,
                // capped at caret plus the increment, placed at the right edge: width 400,
                // increment 0.25, caret 500, scroll width less gutter 800 gives min(800, 600) =
                // 600 and a scroll of 200.
                if (_args.DisplayX < m_scrollOffset.x)
                {
                    m_scrollOffset.x = Math.Max(0, _args.DisplayX - (itemwidth * CursorHorizontalIncrement));
                }
                else if (_args.DisplayX >= m_scrollOffset.x + itemwidth && m_renderData != null)
                {
                    float goX = Math.Min(Math.Max(TotalScrollAreaRect.w - gutterwidth, _args.DisplayX), _args.DisplayX + (itemwidth * CursorHorizontalIncrement));
                    m_scrollOffset.x = goX - itemwidth;
                }
            }

            Label intellisense_pos_label = m_intellisense_pos;
            if (intellisense_pos_label != null)
            {
                FendaRen.Document doc = m_docView.GetDocument();
                intellisense_pos_label.LocalisationCaption = "TextEditor_StatusText";
                // Column estimated from display x in space widths and made 1-based: x 64 with
                // 8-pixel spaces gives 9. After tabs it differs from the character column shown
                // alongside it.
                int charpos = m_renderData != null ? ((int)Math.Round(_args.DisplayX / m_renderData.StyleConfig.SpaceWidth)) + 1 : 0;
                intellisense_pos_label.LocalisationArguments = new string[] { 
                    (_args.Line + 1).ToString(),
                    doc.GetLineCount().ToString(),
                    charpos.ToString(), 
                    (_args.Column + 1).ToString()
                };

                // Negative line and column are clamped to 0 in the arguments before building the
                // status string; the clamped column is then also what PanToKeepCaretVisible
                // receives.
                if (0 > _args.Line)
                {
                    _args.Line = 0;
                }

                if (0 > _args.Column)
                {
                    _args.Column = 0;
                }
                m_intellisense_function.Caption = doc.CodeDef.GetStatusBarString(doc, _args.Line, _args.Column, m_intellisense_function.ContentColour);
            }

            PanToKeepCaretVisible( _args.DisplayX, _args.Column, visiblelinenum, gutterwidth );
        }

        /// <summary>
        /// Check the position of the caret, and if it is not within the visible text editor area, pan the workspace to make it visible.
        /// </summary>
        /// <param name="_cursorDisplayX">The current cursor position in display coordinates.</param>
        /// <param name="_visibleLine">The current cursor line in visible line coordinates.</param>
        /// <param name="gutterWidth">The current width of the gutter.</param>
        private void PanToKeepCaretVisible(float _cursorDisplayX, int _cursorColumn, int _visibleLine, float gutterWidth)
        {
            // Acts only when the parent window lives in a workspace area. The caret position,
            // clamped into the content rectangle, is scaled by the workspace clip scale into
            // screen space and grown into a box two line heights wide and one tall. If the box
            // extends past the workspace's clip rectangle, the workspace pans by the overshoot
            // plus one line of padding, and one more line to the left when the caret is at column
            // 0 or less.
            WorkspaceChain win = IDE.WindowManager.FindParentChain( GetParentWindow() );
            WorkspaceArea wa = null;
            if(win != null)
            {
                wa = win.parent as WorkspaceArea;
            }

            if (wa != null)
            {
                // get the clip-space position of the cursor relative to the window:
                float caretoffsetx = _cursorDisplayX - m_scrollOffset.x + gutterWidth;
                float caretoffsety = _visibleLine * LineHeight - m_scrollOffset.y;

                float clampedcaretoffsetx = MathHelper.Clamp(caretoffsetx, 0, RelativeContentRect.w);
                float clampedcaretoffsety = MathHelper.Clamp(caretoffsety, 0, RelativeContentRect.h);
                
                float clipScale = wa.Layout.ClipScale;

                point caretpos = new point(clampedcaretoffsetx * clipScale + AbsoluteClipRect.x, clampedcaretoffsety * clipScale + AbsoluteClipRect.y);
                float caretsize = LineHeight * clipScale;

                rect caretrect = new rect(caretpos.x - caretsize, caretpos.y - 1, caretsize * 2, caretsize + 2, true);

                // clamping presently gives an accurate value, in the future an accurate position might help with keeping text in view..
                rect workspacecliprect = wa.AbsoluteClipRect;
                // The union is larger than the workspace rectangle exactly when part of the caret
                // box lies outside it.
                rect unionedrect = rect.Union(workspacecliprect, caretrect);
                if (unionedrect.w > workspacecliprect.w || unionedrect.h > workspacecliprect.h) // clip some more!
                {
                    float panX = 0;
                    float panY = 0;
                    float extraPad = LineHeight;
                    if (caretrect.x < workspacecliprect.x)
                    {
                        panX = caretrect.x - workspacecliprect.x - extraPad;
                        // take into account gutter/scroll x reset
                        if (_cursorColumn <= 0)
                        {
                            panX -= extraPad;
                        }
                    }
                    else if (caretrect.right > workspacecliprect.right)
                    {
                        panX = caretrect.right - workspacecliprect.right + extraPad;
                    }
                    if (caretrect.y < workspacecliprect.y)
                    {
                        panY = caretrect.y - workspacecliprect.y - extraPad;
                    }
                    else if (caretrect.bottom > workspacecliprect.bottom)
                    {
                        panY = caretrect.bottom - workspacecliprect.bottom + extraPad;
                    }

                    // Pan distances are screen pixels, divided by the clip scale to become
                    // workspace offsets: a 30-pixel overshoot at scale 1.5 moves the offset by 20.
                    point newOffset = new point(wa.Layout.ClipOffsetX + panX / clipScale, wa.Layout.ClipOffsetY + panY / clipScale);

                    wa.PanToTarget(newOffset, false);
                }
            }
        }

        /// <summary>
        /// With the focus-pan preference on, pans the workspace area so the parent window's clip
        /// rectangle falls inside it, returning true only when a pan was requested. A left overhang
        /// pans by its size; a right overhang pans by the smaller of the overhang and the left gap,
        /// keeping the window's left edge inside. The top case takes the larger of the top and
        /// bottom differences capped at 0, and the bottom case mirrors the right.
        /// </summary>
        private bool PanWindowIntoView()
        {
            if (PreferencesManager.Get<bool>("cloud.Text Editors.FocusPan", false) == false)
            {
                return false;
            }
            WorkspaceChain win = IDE.WindowManager.FindParentChain(GetParentWindow());
            WorkspaceArea wa = null;
            GUIBase win2 = GetParentWindow();
            if (win != null)
            {
                wa = win.parent as WorkspaceArea;
            }

            if (wa != null && win2 != null)
            {
                // get the clip-space position of the cursor relative to the window:
                var winRect = wa.AbsoluteClipRect;
                var winRect2 = win2.AbsoluteClipRect;

                var unionedrect = rect.Union(winRect2, winRect);
                if (unionedrect.w > winRect.w || unionedrect.h > winRect.h) // clip some more!
                {
                    float panX = 0;
                    float panY = 0;
                    float clipScale = wa.Layout.ClipScale;
                    if (winRect2.x < winRect.x)
                    {
                        panX = winRect2.x - winRect.x;
                    }
                    else if (winRect2.right > winRect.right)
                    {
                        panX = Math.Min(winRect2.right - winRect.right, winRect2.x - winRect.x);
                    }
                    if (winRect2.y < winRect.y)
                    {
                        panY = Math.Min(Math.Max(winRect2.y - winRect.y, winRect2.bottom - winRect.bottom), 0);
                    }
                    else if (winRect2.bottom > winRect.bottom)
                    {
                        panY = Math.Min(winRect2.bottom - winRect.bottom, winRect2.y - winRect.y);
                    }

                    if (panX != 0 || panY != 0)
                    {
                        point newOffset = new point(wa.Layout.ClipOffsetX + panX / clipScale, wa.Layout.ClipOffsetY + panY / clipScale);
                        wa.PanToTarget(newOffset, true);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Restyles the status bar by whether the document currently compiles and shows OVR or INS
        /// from the shared editor's overwrite mode; without a status bar or document it does
        /// nothing.
        /// </summary>
        private void UpdateIntellisenseStatusBar(DocumentView _doc)
        {
            FendaRen.Document doc = GetDocument();
            if (m_statusbar != null && doc != null )
            {
                if (doc.CodeDef.CurrentlyCompiles(doc))
                {
                    m_statusbar.StyleName = "compiles_status_bar";
                }
                else
                {
                    m_statusbar.StyleName = "does_not_compile_status_bar";
                }
                if (m_statusOverwriteLabel != null)
                {
                    m_statusOverwriteLabel.Caption = TextEditorManager.TheCodeEditor.OverwriteMode ? "OVR" : "INS";
                }
            }
        }

        /// <summary>
        /// Forwards to the document; ignored when no view is attached. Gutter plugins later receive
        /// each row's read-only flag through the render data.
        /// </summary>
        public void SetReadOnlyLines(List<int> _lines)
        {
            if (m_docView != null)
            {
                m_docView.GetDocument().SetReadOnlyLines(_lines);
            }
        }

        #endregion
    }
}
