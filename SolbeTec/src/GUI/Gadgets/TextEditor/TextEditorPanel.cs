#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolbeTec.TextEditor;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using FendaRen;
using FendaRen.Text;
using FendaRen.Config;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using static SolbeTec.Utils.SearchReplace;
using Font = SolbeTec.Graphics.FontTTF;

#endregion

namespace SolbeTec.GUI.Gadgets.TextEditor {
    public class TextEditorPanel : ScrollPanel, IDocumentViewer, IImageLoadCompletionListener {
        /// <summary>
        /// Hotkey name used both by the key-down check and as the shortcut label of the breakpoint
        /// entry in the context menu, so the two stay in step.
        /// </summary>
        private const string ToggleBreakpointHotkey = "Toggle Breakpoints";
        /// <summary>
        /// Milliseconds into the current blink cycle. It wraps at twice BlinkTimeMS, and the caret
        /// shows during the first half. Focus changes and cursor moves reset it to zero so the
        /// caret appears at once.
        /// </summary>
        protected float m_cursorTimer;
        /// <summary>
        /// Set by the focus handler; DrawCursor returns false whenever this is false, so an
        /// unfocused panel never shows the caret.
        /// </summary>
        protected bool m_focused;
        private CodeCompletionWindow m_codeCompletion;
        /// <summary>
        /// Distance in pixels from the top of the viewport to the cursor line, stored by the render
        /// pass when it draws the current-line highlight. MaintainViewOffset cursor moves restore
        /// exactly this distance.
        /// </summary>
        private float m_currentLineOffset;

        /// <summary>
        /// Number of lines the view shows after folding, refreshed after layout, on document
        /// changes and on fold changes. It sizes the vertical scroll area and the scroll clamp in
        /// HandleCursorMoved.
        /// </summary>
        private float m_visibleLineCount;
        /// <summary>
        /// Written as a side effect of reading TextMargin: true when the view allows folding and
        /// the document has fold regions.
        /// </summary>
        private bool m_bCodeFoldIndent;
        private DocumentView m_docView;
        /// <summary>
        /// Tab hosting this panel, possibly null. It supplies the resource handed to gutter
        /// plug-ins, decides which documents may take breakpoints, and carries the modified marker
        /// on its label.
        /// </summary>
        public DocumentTabItem AssociatedTab;
        /// <summary>
        /// Frame style for the gutter background; its name can be changed through GutterStyleName.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        protected GUIStyle Gutter = new GUIStyle();
        /// <summary>
        /// Styles for the current-line bar and arrow drawn in the gutter beside the cursor row.
        /// </summary>
        protected GUIStyle CodeIndicatorLine = new GUIStyle();
        protected GUIStyle CodeIndicatorArrow = new GUIStyle();
        /// <summary>
        /// Marker styles for collapsed (plus) and expanded (minus) folds, each with a hovered
        /// variant; RenderFoldPoints picks one per fold-start row.
        /// </summary>
        private GUIStyle CodeFoldPlus = new GUIStyle();
        private GUIStyle CodeFoldPlusOver = new GUIStyle();
        private GUIStyle CodeFoldMinus = new GUIStyle();
        private GUIStyle CodeFoldMinusOver = new GUIStyle();
        /// <summary>
        /// Status bar and its labels, created by AddStatusBar. They stay null until then, and the
        /// status updates check for that before writing to them.
        /// </summary>
        private GUIBase m_statusbar;
        private Label m_intellisense_pos;
        private FormattedLabel m_intellisense_function;
        private Label m_statusOverwriteLabel;
        /// <summary>
        /// Handles for the window-manager hooks registered in InitTextEd, kept so Destroy can
        /// remove them; gadget-level events are not stored this way.
        /// </summary>
        private Core.Utils.SystemWeakEventRegistration<PostLayoutEvent>
                m_registration_TextEditorPanel_ProcessText;
        private Core.Utils.SystemWeakEventRegistration<PostInputEvent>
                m_registration_TextEditorPanel_ProcessInput;
        private Core.Utils.SystemWeakEventRegistration<ProcessEvent>
                m_registration_TextEditorPanel_ProcessPlugins;
        /// <summary>
        /// Pixel width of the plug-in columns alone, recomputed by CalcGutterWidth on each render;
        /// GetGutterWidth adds TextMargin when asked.
        /// </summary>
        private float m_gutterWidth;
        /// <summary>
        /// Per-frame caret blink hook, registered when focus is gained and removed when it is lost.
        /// </summary>
        private Core.Utils.SystemWeakEventRegistration<ProcessEvent>
                m_registration_TextEditorPanel_ProcessEvent;
        /// <summary>
        /// Go To Line and Cancel shortcuts bound to this gadget by AddShortcuts and unregistered in
        /// Destroy; each stays null when its hotkey is not defined.
        /// </summary>
        private Shortcut scGoToLine;
        private Shortcut scCancelGoToLine;

        /// <summary>
        /// Lines laid out for drawing, starting at TopLine. It is replaced on every render and set
        /// to null whenever a new DocumentView is assigned, so every reader must handle null.
        /// </summary>
        protected RenderData m_renderData {
            get; set;
        }
        public GadgetShortcut QuickFixMenuShortcut {
            get; set;
        }
        /// <summary>
        /// Indicates whether we can switch this code-file to using DND type
        /// if it is a GML code file.  If this is false, then the
        /// TextEditorPanel GUI will not contain the context menu option
        /// allowing this.
        /// </summary>
        public bool AllowConvertToDnD { get; set; }
        /// <summary>
        /// Text line number of the first rendered line, which can differ from TopLine when lines
        /// above it are folded away; 0 before anything is rendered.
        /// </summary>
        public int FirstVisibleLine {
            get {
                return m_renderData?.TextLines.FirstOrDefault()?.LineNumber ?? 0;
            }
        }
        //---------------------------------------------------------------
        /// <summary>
        /// Style Name for the gutter frame
        /// </summary>
        [CSS("gutter_style", "The style name used for the gutter frame", eCSSMode.Style)]
        public string GutterStyleName {
            get {
                return Gutter.StyleName;
            }
            set {
                Gutter.StyleName = value;
            }
        }
        /// <summary>
        /// Offset from the edge of the gutter to the edge of the gutter plugins
        /// </summary>
        [CSS("gutter_border", "The offset from the edge of the gutter to the edge of the gutter plugins", eCSSMode.Style)]
        public GUIMeasurement GutterBorder {
            get; set;
        }
        /// <summary>
        /// Offset from the edge of the gutter/fold to the text in the editor
        /// </summary>
        [CSS("text_margin", "margin between gutter/fold area edge and text", eCSSMode.Style)]
        public GUIMeasurement TextMarginDefault {
            get; set;
        }
        /// <summary>
        /// Margin to show between the main gutter and the code fold column
        /// </summary>
        [CSS("fold_area_margin", "margin between gutter edge and folding column", eCSSMode.Style)]
        public GUIMeasurement FoldAreaMargin {
            get; set;
        }
        /// <summary>
        /// Width of the area used for the code folding column indicators
        /// </summary>
        [CSS("fold_area_width", "width of folding column excluding margin", eCSSMode.Style)]
        public GUIMeasurement FoldAreaWidth {
            get; set;
        }
        /// <summary>
        /// Default vertical folding line colour
        /// </summary>
        [CSS("fold_line_colour", "colour of code folding margin line", eCSSMode.Style)]
        public Core.Utils.Colour FoldLineColour {
            get; set;
        }
        /// <summary>
        /// Highlighted vertical folding line colour
        /// </summary>
        [CSS("fold_line_hi_colour", "colour of highlighted code folding margin line", eCSSMode.Style)]
        public Core.Utils.Colour FoldLineActiveColour {
            get; set;
        }
        /// <summary>
        /// Highlighted area background colour
        /// </summary>
        [CSS("fold_margin_colour", "colour of highlighted code folding column", eCSSMode.Style)]
        public Core.Utils.Colour FoldMarginColour {
            get; set;
        }
        private float TextMargin {
            // Space between the gutter and the text: the default margin, plus the fold margin and
            // fold column when folds are shown. With the defaults from InitTextEd that is 1 px, or
            // 1 + 1 + 11 = 13 px with folds.
            get {
                float textMargin = TextMarginDefault.ToPixels(this);
                Document doc = GetDocument();
                m_bCodeFoldIndent =
                        ((m_docView?.AllowCodeFolding ?? false)
                         && (doc?.HasCodeFoldingRegions() ?? false));
                if(m_bCodeFoldIndent) {
                    textMargin += FoldAreaMargin.ToPixels(this) + FoldAreaWidth.ToPixels(this);
                }
                return textMargin;
            }
        }
        //---------------------------------------------------------------
        /// <summary>
        /// Space between plug-in items in the gutter
        /// </summary>
        [CSS("gutter_plugin_spacing", "The space between the gutter plugin columns", eCSSMode.Style)]
        public GUIMeasurement GutterPluginSpacing {
            get; set;
        }
        /// <summary>
        /// Indicates whether to draw the Gutter
        /// </summary>
        [CSS("show_gutter", "Whether to show the gutter", eCSSMode.Style)]
        public bool ShowGutter {
            get; set;
        }
        /// <summary>
        /// Distance to keep the cursor from the edge of the visible window (as a
        /// fraction of window width)
        /// </summary>
        [CSS("cursor_horizontal_inc", "The fraction of total panel width to increment the horizontal scroll value by when the text cursor goes beyond the edge of the panel", eCSSMode.Style)]
        public float CursorHorizontalIncrement {
            get; set;
        }
        /// <summary>
        ///     The blink rate for the caret in number of blinks for one second.
        /// </summary>
        [CSS("cursor_blink_rate", "The number of blinks for the text cursor in one second", eCSSMode.Style)]
        public float BlinkRate {
            get; set;
        }
        /// <summary>
        ///     The typical flash rate of a caret in milliseconds
        /// </summary>
        protected float BlinkTimeMS {
            // Length of one caret phase. BlinkRate 2 gives 1000 / 2 = 500 ms shown and 500 ms
            // hidden. A rate of zero or less yields float.MaxValue, which the blink handler treats
            // as no blinking.
            get {
                if(BlinkRate <= 0) {
                    return float.MaxValue;
                }
                return 1000.0f / BlinkRate;
            }
        }
        [CSS("cursor_image", "The image to use for the white cursor/caret", eCSSMode.Style)]
        public string CursorImageName {
            get;
            set;
        } = "IBar";
        [CSS("cursor_image_black", "The image to use for the black cursor/caret", eCSSMode.Style)]
        public string CursorBlackImageName {
            get;
            set;
        } = "IBarBlack";
        /// <summary>
        /// Current scroll position in content pixels, x horizontal and y vertical. The scroll-value
        /// properties read and write it directly, and rendering and hit testing both subtract it.
        /// </summary>
        protected Core.Utils.rect m_scrollOffset = new Core.Utils.rect();
        /// <summary>
        /// Whether to draw the currently selected line in the CurrentLineColour if not highlit
        /// </summary>
        public bool DrawCurrentLineHighlight {
            get; set;

        } = true;
        //---------------------------------------------------------------
        /// <summary>
        /// Returns the number of displayed lines in the visible area of the gadget
        /// </summary>
        public int MaxVisibleLines {
            // Viewport height in lines, rounded to nearest: a 300 px page with 16 px lines gives
            // 18.75 + 0.5 = 19.25, so 19.
            get {
                return Math.Max(0, (int)(VerticalPageSize / LineHeight + 0.5f));
            }
        }
        /// <summary>
        /// Returns the first displayed line visible in the visible are of the gadget
        /// </summary>
        public int TopLine {
            // Index of the display line cut by the top edge, counted in visible (fold-aware) lines
            // rather than text lines: a vertical scroll of 40 with 16 px lines gives floor(2.5) =
            // 2.
            get {
                return Math.Max(0, (int)Math.Floor(m_scrollOffset.y / LineHeight));
            }
        }
        /// <summary>
        /// Returns the first completely visible line in the visible area, if there is one,
        /// -1 otherwise.
        /// </summary>
        public int TopCompleteLine {
            get {
                // Same as TopLine but rounded up, so a partly hidden top line is skipped: 40 / 16
                // gives ceil(2.5) = 3. The result is clamped at zero.
                return Math.Max(0, (int)Math.Ceiling(m_scrollOffset.y / LineHeight));
            }
        }
        //---------------------------------------------------------------
        public override Core.Utils.rect TotalScrollAreaRect {
            get {
                // Before the first render the scroll area is empty, so the scroll bars have no
                // range until render data exists.
                if(m_renderData == null) {
                    return new Core.Utils.rect();
                }
                // Width covers the widest rendered line, the gutter and margin, and six spaces of
                // slack. Height is the visible line count plus two spare lines, e.g. 100 lines at
                // 16 px give 102 * 16 = 1632.
                float gutterAreaWidth = GetGutterWidth(true);
                return new Core.Utils.rect(0,
                                           0,
                                           m_renderData.MaxDisplayWidth
                                           + gutterAreaWidth
                                           + m_renderData.StyleConfig.SpaceWidth * 6,
                                           (m_visibleLineCount + 2) * LineHeight,
                                           false);
            }
        }
        public override float HorizontalScrollValue {
            get {
                return m_scrollOffset.x;
            }
            set {
                m_scrollOffset.x = value;
            }
        }
        public override float VerticalScrollValue {
            get {
                return m_scrollOffset.y;
            }
            set {
                m_scrollOffset.y = value;
            }
        }
        // Index of the currently highlighted fold marker region, -1 for none
        private int m_highlightedFoldId = -1;
        /// <summary>
        /// Fold Id for the fold start marker that the mouse is currently hovering over.
        /// -1 If the mouse is not positioned over a fold region when an edit occurs and has to be recalculated
        /// </summary>
        private int HighlightedFoldId {
            get {
                return m_highlightedFoldId;
            }
            set {
                // A redraw is requested only when the value changes, so repeated moves over the
                // same marker add no renders.
                if(m_highlightedFoldId != value) {
                    m_highlightedFoldId = value;
                    RequireRender = true;
                }
            }
        }
        /// <summary>
        /// Cached value of the document styles line height as we run
        /// off this so often.
        /// </summary>
        private float m_cachedLineHeight = 1.0f;
        /// <summary>
        /// Handle from PushCursor for the I-beam pointer, -1 when none is pushed; SetCursor and
        /// RemoveCursor keep at most one push outstanding.
        /// </summary>
        protected int m_cursorID = -1;
        /// <summary>
        /// Screen position of the last mouse press, compared on release to tell a click from a drag
        /// and to hit-test the breakpoint column.
        /// </summary>
        private Core.Utils.point m_mouseDownPos = new Core.Utils.point();
        /// <summary>
        /// Horizontal extent of the breakpoint plug-in column relative to the gutter's left edge;
        /// CalcGutterWidth sets only its left and right.
        /// </summary>
        private Core.Utils.rect m_breakpointGutterArea = new Core.Utils.rect();
        /// <summary>
        ///     The current document being viewed.
        /// </summary>
        public DocumentView DocumentView {
            get {
                return m_docView;
            }
            set {
                // Every handler is detached from the previous view and its document before
                // attaching to the new one, so the old document's events cannot keep redrawing or
                // scrolling this panel.
                if(m_docView != null) {
                    m_docView.OnCursorMoved.Remove(
                            TextEditorPanel_OnCursorMoved);
                    m_docView.OnScroll.Remove(TextEditorPanel_OnScroll);
                    m_docView.OnFoldStateChanged.Remove(
                            TextEditorPanel_OnFoldStateChanged);
                    m_docView.OnSelectionChanged.Remove(
                            TextEditorPanel_OnSelectionChanged);
                    Document docold = m_docView.GetDocument();
                    docold.OnDocumentChanged.Remove(
                            TextEditorPanel_OnDocumentChanged);
                    docold.OnDocumentModifiedStateChanged.Remove(
                            TextEditorPanel_OnDocumentModifiedStateChanged);
                    docold.OnDocumentRefresh.Remove(
                            TextEditorPanel_OnDocumentRefresh);
                    TextEditorManager.UnregisterViewer(m_docView, this);
                }
                // The same set of handlers is attached to the new view and its document.
                if(value != null) {
                    value.OnCursorMoved.DoEveryTime(
                            TextEditorPanel_OnCursorMoved);
                    value.OnScroll.DoEveryTime(TextEditorPanel_OnScroll);
                    value.OnSelectionChanged.DoEveryTime(
                            TextEditorPanel_OnSelectionChanged);
                    value.OnFoldStateChanged.DoEveryTime(
                            TextEditorPanel_OnFoldStateChanged);
                    Document docnew = value.GetDocument();
                    docnew.OnDocumentChanged.DoEveryTime(
                            TextEditorPanel_OnDocumentChanged);
                    docnew.OnDocumentModifiedStateChanged.DoEveryTime(
                            TextEditorPanel_OnDocumentModifiedStateChanged);
                    docnew.OnDocumentRefresh.DoEveryTime(
                            TextEditorPanel_OnDocumentRefresh);
                    // The new document's line height is taken right away, so scroll maths uses it
                    // before the next layout update.
                    m_cachedLineHeight = docnew.Settings.StyleConfig.LineHeight;
                }
                m_docView = value;
                // The old view's render data is dropped; HandleCursorMoved and the next render
                // rebuild it from the new view.
                m_renderData = null;
                if(m_docView != null) {
                    m_codeCompletion?.SetDocumentView(
                            value,
                            m_docView.GetDocument().Settings.StyleConfig);
                }

                // Listeners get the new document's source file path, or an empty string when the
                // view is cleared.
                if(OnDocumentViewSet.HasListeners) {
                    OnDocumentViewSet.Throw(m_docView != null
                                            ? m_docView.GetDocument().SourceFile
                                            : "");
                }
            }
        }
        public Document GetDocument() {
            // Null when no view is assigned.
            return m_docView?.GetDocument();
        }

        /// <summary>
        /// Event to register for to be told when a new document view has been
        /// assigned to this gadget.  The parameter will be null for a reset
        /// to no document.
        /// </summary>
        public Core.Utils.WeakEventStruct<DocumentViewSet> OnDocumentViewSet = new();
        /// <summary>
        /// Height of a line in dp pixels
        /// </summary>
        protected float LineHeight {
            get {
                return m_cachedLineHeight;
            }
        }
        public bool DebuggerView {
            get; set;
        }
        /// <summary>
        /// True only for a panel marked as a debugger view while the IDE is debugging.
        /// </summary>
        public bool ActiveDebugView {
            get {
                return DebuggerView && IDE.Debugging;
            }
        }

        public TextEditorPanel() : base("text_editor_panel") {
            InitTextEd();
        }

        protected virtual void InitTextEd() {
            // Sets default measurements and style names, then subscribes handlers. The three
            // window-manager subscriptions are global rather than tied to this gadget's events, so
            // their registrations are kept for Destroy.
            AllowConvertToDnD = true;
            AcceptsFlow = true;
            m_codeCompletion = new CodeCompletionWindow(this);
            GutterBorder = new GUIMeasurement(1.0f, eGUIMeasurementMode.Pixel);
            GutterPluginSpacing = new GUIMeasurement(1.0f, eGUIMeasurementMode.Pixel);
            TextMarginDefault = new GUIMeasurement(1.0f, eGUIMeasurementMode.Pixel);
            FoldAreaMargin = new GUIMeasurement(1.0f, eGUIMeasurementMode.Pixel);
            // Defaults give a 1 px border, spacing and margin and an 11 px fold column; the CSS
            // style properties can override each of them.
            FoldAreaWidth = new GUIMeasurement(11.0f, eGUIMeasurementMode.Pixel);
            StyleName = "text_editor_panel";
            Gutter.StyleName = "text_editor_gutter";
            CodeIndicatorArrow.StyleName = "text_editor_line_indicator_arrow";
            CodeIndicatorLine.StyleName = "text_editor_line_indicator";
            CodeFoldPlus.StyleName = "text_editor_code_fold_plus";
            CodeFoldPlusOver.StyleName = "text_editor_code_fold_plus_over";
            CodeFoldMinus.StyleName = "text_editor_code_fold_minus";
            CodeFoldMinusOver.StyleName = "text_editor_code_fold_minus_over";
            OnClientRender.DoEveryTime(TextEditorPanel_Render);
            m_registration_TextEditorPanel_ProcessText =
                    WindowManager.OnPostLayout.DoEveryTime(
                            TextEditorPanel_ProcessText);
            OnFocus.DoEveryTime(TextEditorPanel_FocusEvent);
            m_registration_TextEditorPanel_ProcessInput =
                    WindowManager.OnPostInput.DoEveryTime(
                            TextEditorPanel_ProcessInput);
            m_registration_TextEditorPanel_ProcessPlugins =
                    WindowManager.OnProcess.DoEveryTime(
                            TextEditorPanel_ProcessPlugins);
            OnKeyDown.DoEveryTime(TextEditorPanel_KeyDownEvent);
            OnMouseDown.DoEveryTime(TextEditorPanel_MouseDownEvent);
            OnMouseUp.DoEveryTime(TextEditorPanel_MouseUpEvent);
            OnLeave.DoEveryTime(TextEditorPanel_MouseLeaveEvent);
            OnMouseMove.DoEveryTime(TextEditorPanel_MouseMoveEvent);
            OnLayoutUpdate.DoEveryTime(TextEditorPanel_LayoutUpdate);
            OverridesFlowKey = true;
            // Focusing a scroll bar makes this panel the active gadget, so dragging a bar keeps
            // keyboard input in the editor.
            foreach(ScrollBar v in ScrollBars) {
                v.OnFocus.DoEveryTime(ScrollBar_SetFocus);
            }
            InitKeyboardBindings();
        }

        private void TextEditorPanel_LayoutUpdate(bool _updated,
                Core.Utils.rect _contentArea, Core.Utils.rect _clipArea) {
            // The cached line height is refreshed only when the layout actually changed and a
            // document is present.
            if(_updated) {
                Document doc = m_docView?.GetDocument();
                if(doc != null) {
                    m_cachedLineHeight = doc.Settings.StyleConfig.LineHeight;
                }
            }
        }

        /// <summary>
        /// Initialises the keyboard bindings.
        /// </summary>
        protected void InitKeyboardBindings() {
            AddShortcuts();
        }

        public void AddStatusBar() {
            // Switches to the client-panel style and appends the status bar built from the
            // TextEditor_StatusBar layout; its first gadget must contain the three labels looked
            // up by name below.
            StyleName = "text_editor_control_client_panel";
            List<IGadget> children = LayoutManager.CreateLayout("TextEditor_StatusBar");
            m_statusbar = children[0] as GUIBase;
            m_intellisense_pos = m_statusbar.FindGadget<Label>("intellisense_pos_label");
            m_intellisense_function = m_statusbar.FindGadget<FormattedLabel>("intellisense_function_label");
            m_statusOverwriteLabel = m_statusbar.FindGadget<Label>("overwrite_label");
            AddGadget(m_statusbar);

            // The bar is resized whenever either label's font changes, so it fits whichever text
            // is taller.
            m_intellisense_pos.OnFontChanged.DoEveryTime(font => {
                UpdateStatusBarHeight(m_statusbar, m_intellisense_pos, m_intellisense_function);
            });
            m_intellisense_function.OnFontChanged.DoEveryTime(font => {
                UpdateStatusBarHeight(m_statusbar, m_intellisense_pos, m_intellisense_function);
            });
            // Double-clicking the INS/OVR label toggles the editor-wide overwrite mode.
            m_statusOverwriteLabel.OnMouseLeftDoubleClick.DoEveryTime(delegate(float _x, float _y, Core.Utils.eMouseButtons _buttons) {
                TextEditorManager.TheCodeEditor.ToggleOverwriteMode();
            });

            UpdateStatusBarHeight(m_statusbar, m_intellisense_pos, m_intellisense_function);
        }

        private void UpdateStatusBarHeight(GUIBase _status, Label _pos, Label _func) {
            // Height is the taller of the two labels' font height plus top and bottom margins, in
            // screen pixels. Fonts of 14 and 16 px with 2 px margins each give max(18, 20) = 20.
            float convert = DPIPixelToScreenConversion;
            Font font = _pos.Font;
            float statusHeight = 0f;
            if(font != null) {
                statusHeight =
                        font.FontForCurrentDPI().FontHeight
                        + GUILayout.CalculateValue(convert, _pos.MarginTop, 0, 0, 1.0f)
                        + GUILayout.CalculateValue(convert, _pos.MarginBottom, 0, 0, 1.0f);
            }
            font = _func.Font;
            if(font != null) {
                statusHeight = Math.Max(
                        font.FontForCurrentDPI().FontHeight
                        + GUILayout.CalculateValue(convert, _func.MarginTop, 0, 0, 1.0f)
                        + GUILayout.CalculateValue(convert, _func.MarginBottom, 0, 0, 1.0f),
                        statusHeight);
            }
            // With no font the height stays zero and nothing changes. Otherwise the value is
            // converted back to dp and becomes both the bar's height and this panel's bottom
            // margin, so text does not draw under the bar; the Equals checks skip re-setting
            // unchanged values.
            if(statusHeight > 0.0f) {
                GUIMeasurement calc = GUIMeasurement.DpiPixels(statusHeight * ScreenToDPIPixelConversion);
                if(!calc.Equals(_status.Height)) {
                    _status.Height = calc;
                }
                if(!calc.Equals(MarginBottom)) {
                    MarginBottom = calc;
                }
            }
        }

        protected void ScrollBar_SetFocus(bool _focus) {
            if(_focus) {
                IDE.WindowManager.SetActiveGadget(this);
            }
        }

        public override void Destroy() {
            // Listeners are cleared first, so clearing DocumentView below notifies no one; setting
            // it to null also unsubscribes from the document and unregisters this viewer.
            OnDocumentViewSet.ClearListeners();
            DocumentView = null;
            m_codeCompletion?.Destroy();
            RemoveCursor();
            Gutter.Destroy();
            CodeIndicatorLine.Destroy();
            CodeIndicatorArrow.Destroy();
            CodeFoldPlus.Destroy();
            CodeFoldPlusOver.Destroy();
            CodeFoldMinus.Destroy();
            CodeFoldMinusOver.Destroy();
            // Global hooks are removed explicitly, since they are registered on the window manager
            // rather than on this gadget.
            m_registration_TextEditorPanel_ProcessText?.Remove();
            m_registration_TextEditorPanel_ProcessInput?.Remove();
            m_registration_TextEditorPanel_ProcessPlugins?.Remove();
            RemoveShortcuts();
            base.Destroy();
        }
        //---------------------------------------------------------------
        public string GetVariableNameAtPosition(int _line, int _displayX,
                bool _consumeExpression) {
            // Converts a display x on a line to a character index and returns the word there, or
            // an empty string when the index lies past the end of the line. With
            // _consumeExpression the prefix text returned in p is put in front of the word.
            string p = string.Empty;

            // A DocumentView must be assigned before this is called.
            Document doc = m_docView.GetDocument();
            int charPos = m_docView.DisplayXToCharPos(_displayX, _line);
            if(charPos > doc.GetLineLength(_line)) {
                return string.Empty;
            }
            string word = m_docView.GetWordAtPosition(_line, charPos,
                                                      out p,
                                                      out _, true);
            if(_consumeExpression) {
                return p + word;
            }
            return word;
        }

        public int GetVisibleLineCount() {
            return MaxVisibleLines;
        }

        /// <summary>
        /// Bias adjustment helper.
        /// </summary>
        /// <param name="_currentLine">distance to line</param>
        /// <param name="_firstVisibleLine">visible line no</param>
        /// <param name="_renderData">render infomation</param>
        private static float GetBiasAdjustedLine(float _currentLine,
                int _firstVisibleLine, RenderData _renderData) {
            // With the text-selection bias preference off, the fractional line comes back
            // unchanged.
            if(!Graphics.Desktop.Preferences.TextSelectionBias) {
                return _currentLine;
            }
            //used to decide how to bias a click at the same distance to 2 lines
            float rawLine = _currentLine - _firstVisibleLine;
            LineSpan? closestlinespan = null;
            int closestlinedist = int.MaxValue;
            // Finds the selection span nearest to the pointer's line. Distances are truncated to
            // whole lines, and a distance of 0 stops the search early.
            foreach(LineSpan lineSpan in _renderData.Selection.Spans) {
                int ls = lineSpan.Line;
                int lineDiff = (int)Math.Abs(rawLine - ls);
                if(lineDiff < closestlinedist) {
                    closestlinespan = lineSpan;
                    if(lineDiff == 0) {
                        break;//can't get closer
                    }
                    closestlinedist = lineDiff;
                }
            }
            if(closestlinespan.HasValue) {
                //use line closest to the position of the clicked inside the line bias
                if(closestlinespan.Value.Line != rawLine) {
                    float linediff = rawLine - closestlinespan.Value.Line;
                    //if within 0.33 of a line bias to using the selection.
                    if(linediff < 0f && linediff > -0.33f) {
                        _currentLine += 1; //1 line below (distance from top)
                    } else if(linediff >= 1f && linediff < 1.33f) {
                        _currentLine -= 1; //1 line above (distance from top)
                    }
                }
            }
            return _currentLine;
        }

        /// <summary>
        /// Takes a position on the gadget and list returns the absolute position
        /// clipped to the display area (left and vertical).
        /// </summary>
        /// <param name="_gadgetX" type="int">
        ///     <para>
        ///         Horizontal position relative to the gadget in absolute coordinates.
        ///     </para>
        /// </param>
        /// <param name="_gadgetY" type="int">
        ///     <para>
        ///         Vertical position relative to the gadget in absolute coordinates.
        ///     </para>
        /// </param>
        public void ClipPosToCursorPos(int _gadgetX, int _gadgetY,
                out int _cursorX, out int _cursorLine,
                Core.Utils.point lineTopBot = null) {
            // Gadget x becomes text display x by removing the gutter plus margin and adding the
            // horizontal scroll: x 100, gutter and margin 40, scroll 0 give 60.
            _cursorX = _gadgetX - (int)(GetGutterWidth(true) - m_scrollOffset.x);
            // Fractional visible line is (y + vertical scroll) / line height, e.g. (50 + 40) / 16
            // = 5.625.
            float absoluteLineNo = (_gadgetY + m_scrollOffset.y) / LineHeight;
            //out of bounds above
            if(absoluteLineNo < 1.0f) {
                absoluteLineNo = 0.0f;
            }
            // Selection bias applies only while the lowest mouse-button bit is set and a selection
            // with at least one span exists.
            if(((int)WindowManager.MouseButtons & 0x1) != 0 && m_renderData != null
            && m_renderData.Selection != null
            && m_renderData.Selection.Spans.Count > 0) {
                //use line closest to the position of the clicked inside the line bias
                absoluteLineNo = GetBiasAdjustedLine(
                        absoluteLineNo,
                        TopLine,
                        m_renderData);
            }
            // Row 5.625 floors to 5; with TopLine 2 that is render row 3, whose real line number
            // is read from the render data so folded lines are accounted for. Rows outside the
            // rendered range are mapped by the view instead.
            int cursorLine = (int)Math.Floor(absoluteLineNo);
            int lineOffset = cursorLine - TopLine;
            //if cursor is between offscreen lines width physical layouts we need to get the real line
            if(m_renderData != null && lineOffset >= 0
                                    && lineOffset < m_renderData.TextLines.Count) {
                _cursorLine = m_renderData.TextLines[(int)lineOffset].LineNumber;
            } else {
                _cursorLine = m_docView.VisibleLineToTextLine(cursorLine);
            }
            // Optional output of the line's top and bottom relative to the pointer: fraction 0.625
            // at 16 px gives -10 and 6.
            if(lineTopBot != null) {
                float fraction = absoluteLineNo - cursorLine;
                lineTopBot.x = -fraction * LineHeight;
                lineTopBot.y = lineTopBot.x + LineHeight;
            }
        }

        /// <summary>
        /// Converts a cursor position to its virtual position, i.e. the position of where the cursor would be if the code
        /// was fully expanded.
        /// </summary>
        public void CursorPosToClipPos(int _cursorX, int _cursorLine,
                out int _gadgetX, out int _gadgetY) {
            // Reverse of ClipPosToCursorPos, also adding the layout area offset. Rendered lines
            // are placed from their render index less the sub-line scroll: scroll 40 at 16 px
            // gives sY -8, so index 3 lands at 40 plus the area top.
            Core.Utils.rect gadgetrect = Layout.GetRelativeAreaRect(2);
            float gutterWidth = GetGutterWidth(true);
            _gadgetX = _cursorX + (int)Math.Floor(gutterWidth + gadgetrect.x - m_scrollOffset.x);
            float sY = -(m_scrollOffset.y % LineHeight);
            int lineIndex = -1;
            if(m_renderData != null) {
                lineIndex = m_renderData.GetRenderLineIndex(_cursorLine);
            }
            if(lineIndex >= 0) {
                _gadgetY = (int)Math.Floor(lineIndex * LineHeight + sY + gadgetrect.y);
            } else {
                _gadgetY = (int)Math.Floor(_cursorLine * LineHeight - m_scrollOffset.y + gadgetrect.y);
            }
        }

        protected void TextEditorPanel_ProcessPlugins(TimeSpan _delta) {
            // Once per frame each gutter plug-in is asked whether it needs a redraw; the first yes
            // is enough to schedule one.
            SolbeTec.Resources.ResourceBase resource = AssociatedTab?.LookupResource;
            for(int i = 0; i < TextEditorManager.GutterPlugins.Count; i++) {
                if(TextEditorManager.GutterPlugins[i].RequiresRender(m_docView, resource)) {
                    RequireRender = true;
                    break;
                }
            }
        }
        //---------------------------------------------------------------
        /// <summary>
        /// Retrieves the total width of the plug-ins
        /// </summary>
        public float GetGutterWidth(bool _withTextOffset) {
            // True adds TextMargin, giving where text starts; false gives only the plug-in
            // columns.
            float tw = m_gutterWidth;
            if(_withTextOffset) {
                tw += TextMargin;
            }
            return tw;
        }
        /// <summary>
        /// Retrieves the total width of the plug-ins
        /// </summary>
        protected void CalcGutterWidth() {
            // Zero when the gutter is hidden. Otherwise the border plus, for each plug-in with
            // positive width, its width and one spacing: border 1, plug-ins of 20 and 12 px,
            // spacing 1 give 1 + 20 + 1 + 12 + 1 = 35.
            float width = 0;
            if(ShowGutter) {
                width = GutterBorder.ToPixels(this);
                for(int i = 0; i < TextEditorManager.GutterPlugins.Count; i++) {
                    IGutterPlugin plugin = TextEditorManager.GutterPlugins[i];
                    int recw = plugin.GetWidth(m_docView, DPIPixelToScreenConversion);
                    if(recw > 0) {
                        width += recw;
                        // Cache breakpoint area for mouselistender to switch on/off breakpoints
                        if(plugin.PluginType == eGutterPluginType.Breakpoint) {
                            m_breakpointGutterArea.left = 0;
                            m_breakpointGutterArea.right = width;
                        }
                        width += GutterPluginSpacing.ToPixels(this);
                    }
                }
            }
            m_gutterWidth = width;
        }
        /// <summary>
        /// Renders gutter
        /// </summary>
        /// <param name="_gutterarea">The relative rect of the gutter area</param>
        /// <param name="dpiPixelToScreenConversion">The conversion rate</param>
        protected void RenderGutter(Core.Utils.rect _gutterarea, float dpiPixelToScreenConversion) {
            // Gutter frame first, then each row's plug-in output, then the current-line indicator
            // on top.
            Gutter.Frame.RenderFrame(_gutterarea.x, _gutterarea.y,
                                     _gutterarea.w, _gutterarea.h,
                                     Gutter.ContentColour,
                                     dpiPixelToScreenConversion);
            if(m_renderData == null) {
                return;
            }
            float LineHeight = this.LineHeight;
            // Starting above the gutter top by the sub-line scroll keeps gutter rows aligned with
            // the text rows.
            float sectionY = _gutterarea.y - (m_scrollOffset.y % LineHeight);
            float cy = sectionY;

            float gw = _gutterarea.left;
            float panelLineHeight = LineHeight;
            // whole is one plug-in's own cell in a row; area is the full gutter row less the
            // border; both move down one line per row.
            Core.Utils.rect whole = new Core.Utils.rect(0,
                                          0,
                                          0,
                                          panelLineHeight,
                                          true);
            Core.Utils.rect area = new Core.Utils.rect(_gutterarea.x,
                                         0,
                                         _gutterarea.w - GutterBorder.ToPixels(this),
                                         panelLineHeight,
                                         true);
            int counter = 0;
            int curLine = -1;
            List<RenderData.TextLine> lines = m_renderData.TextLines;
            for(int i = 0; i < lines.Count; i++) {
                RenderData.TextLine tl = lines[i];
                float tw = GutterBorder.ToPixels(this);
                int lineIndex = tl.LineNumber;
                // Remembers which render row holds the cursor, for the indicator drawn after the
                // loop.
                if(lineIndex == m_renderData.CursorLine) {
                    curLine = counter;
                }
                area.y = whole.y = cy;
                for(int plugId = 0;
                        plugId < TextEditorManager.GutterPlugins.Count; plugId++) {
                    IGutterPlugin plugin = TextEditorManager.GutterPlugins[plugId];
                    // Plug-ins are laid out left to right from the same GetWidth calls
                    // CalcGutterWidth uses; each gets the text line number, read-only flag and
                    // folded-line data of its row.
                    int recw = plugin.GetWidth(m_docView, DPIPixelToScreenConversion);
                    whole.x = gw + tw;
                    whole.w = recw;
                    plugin.RenderLine(m_docView, lineIndex,
                                      whole, area,
                                      tl.ReadOnly,
                                      tl.FoldedLines,
                                      dpiPixelToScreenConversion);
                    tw += recw + GutterPluginSpacing.ToPixels(this);
                }
                cy += LineHeight;
                ++counter;
            }
            // Drawn only when the cursor line is among the rendered rows. The arrow is centred
            // vertically in the row: a 10 px arrow in a 16 px row sits 3 px down.
            if(curLine >= 0) {
                float curLineY = sectionY +
                                 (curLine * LineHeight);
                CodeIndicatorLine.Frame.RenderFrame(gw, curLineY,
                                                    CodeIndicatorLine.Width.ToPixels(
                                                            this),
                                                    LineHeight,
                                                    CodeIndicatorLine.ContentColour,
                                                    dpiPixelToScreenConversion);
                curLineY += (LineHeight - CodeIndicatorArrow.Height.ToPixels(this)) * 0.5f;
                CodeIndicatorArrow.Frame.RenderFrame(gw, curLineY,
                                                     CodeIndicatorArrow.Width.ToPixels(
                                                             this),
                                                     CodeIndicatorArrow.Height.ToPixels(
                                                             this),
                                                     CodeIndicatorArrow.ContentColour,
                                                     dpiPixelToScreenConversion);
            }
        }
        protected void TextEditorPanel_FocusEvent(bool _focus) {
            // Restarting the blink cycle makes the caret visible immediately after focus changes.
            m_focused = _focus;
            m_cursorTimer = 0.0f;
            if(_focus) {
                // While focused, keyboard input is routed to this panel and blink processing runs
                // every frame.
                TextEditorManager.SetInputSource(this, m_docView);
                m_registration_TextEditorPanel_ProcessEvent =
                        WindowManager.OnProcess.DoEveryTime(
                                TextEditorPanel_ProcessEvent);
                WindowManager.OnPostLayout.DoOnce(() => {
                    //we use delay due to openning windows not being in view until after layout update
                    if(PanWindowIntoView()) {
                        //we don't want pasting stealing the focus as well
                        //it is to prevent pasting if you click off while opening a document
                        if(SysFlags.HasFlag(eSystemFlags.Mouse_Left)) {
                            TextEditorManager.SetInputSource(null, null);
                            OnMouseUp.DoOnce((_mx, _my, _buttons) => {
                                TextEditorManager.SetInputSource(this, m_docView);
                            });
                        }
                    }
                });
            } else {
                // Blink processing stops; DrawCursor already reports false once m_focused is
                // false.
                m_registration_TextEditorPanel_ProcessEvent?.Remove();
            }
            RequireRender = true;
        }

        protected bool TextEditorPanel_KeyDownEvent(global::Core.CoreOS.Input.Key _key,
                global::Core.CoreOS.Input.Scancode _scanCode, global::Core.CoreOS.Input.KeyModifiers
                _modifiers, bool _repeat) {
            // The manual hotkey shows help for the word at the caret, passing whether a Meta
            // modifier is held, and reports the key as handled.
            if (Hotkey.IsPressed("Open Manual"))
            {
                ShowResourceHelp(true, (_modifiers & (global::Core.CoreOS.Input.KeyModifiers.Meta | global::Core.CoreOS.Input.KeyModifiers.Meta)) != 0);
                return true;
            }
            // The breakpoint hotkey toggles but still returns false, so the key is not reported as
            // handled; the Menu key opens the context menu at the caret and is handled.
            if(Hotkey.IsPressed(ToggleBreakpointHotkey)) {
                ToggleBreakpoint();
            } else if(_key == global::Core.CoreOS.Input.Key.Menu) {
                ShowContextMenu(true);
                return true;
            }
            return false;
        }

        private void ToggleBreakpoint() {
            if(m_docView != null) {
                // Toggles at the caret's line.
                ToggleBreakpointAtLine(m_docView.CursorPos.Line);
            }
        }

        private void ToggleBreakpointAtLine(int lineNum) {
            if(m_docView != null) {
                Document doc = m_docView.GetDocument();
                // Toggling needs a document bound to a resource. With a tab attached, the tab must
                // be a text document tab whose type is not a shader, note or none; with no tab,
                // the resource alone is enough.
                bool canToggle = doc.Resource != null;
                if(canToggle && AssociatedTab != null) {
                    canToggle = AssociatedTab is TextDocumentTabItem tabItem
                            && tabItem.DocumentType is not
                                    Documents.eDocumentType.FragmentShader
                                    and not Documents.eDocumentType.VertexShader
                                    and not Documents.eDocumentType.Note
                                    and not Documents.eDocumentType.None;
                }
                if(canToggle) {
                    // The command receives the file, resource, sub-resource and line number.
                    Command.execute("toggle_breakpoint",
                                    doc.SourceFile, doc.Resource,
                                    doc.Subresource, lineNum);
                }
            }
        }

        public void HighlightWord(string _highlight,
                                  RegexOptions _options,
                                  bool _bInSelectionOnly = false) {
            // Does nothing until render data exists.
            if(m_renderData != null) {
                m_renderData.HighlightWord(_highlight, _options, _bInSelectionOnly);
            }
        }

        private void ShowResourceHelp(bool _bShowHelpHome, bool _ctrlPressed) {
            string wordAtCursor;
            string scriptContext;
            int lineNum = 0, charNum = 0;
            string matchedWord = string.Empty;
            string docHash = null;

            // Resolution order: a user-defined function, then a project resource named by the
            // word, then built-in symbols by kind, and finally the general help page.
            ResourceBase resourceId = GetResourceAtCursor(
                    out wordAtCursor,
                    out scriptContext);

            ResourceBase context = null;
            // When the context ends in '.', the text before the dot is looked up as a resource
            // name and passed to the function search as its context.
            if(scriptContext != null && scriptContext.EndsWith('.')) {
                string objName = scriptContext[..(scriptContext.Length -
                        1)];//strip trailing '.'
                context = ProjectInfo.Current.FindResourceByName(objName);
            }
            var userDefinedFunction =
                    m_docView.GetDocument()
                    .CodeDef.FindUserFunction(wordAtCursor,
                                              ref matchedWord,
                                              out lineNum,
                                              out charNum,
                                              out docHash,
                                              context);
            // A found user function always returns here, even when no resource can be derived from
            // its path.
            if(userDefinedFunction != null) {
                ResourceBase wordId = ResourcesHelper.GetResourceIdsFromScriptPath(
                        userDefinedFunction,
                        matchedWord,
                        out ResourceBase subId);
                if(wordId != null) {
                    OpenResourcePreview(wordId, GetParentWindow(),
                                        lineNum, charNum,
                                        _subId: subId,
                                        _dndHash: docHash);
                }
                return;
            }
            if(resourceId != null) {
                OpenResourcePreview(resourceId, GetParentWindow());
                return;
            }
            // With no word at the cursor the kind is eNone, which reaches the default branch.
            global::FendaRen.Config.eSymbolType eSymbolType = wordAtCursor != null
                    ? m_docView.IsBuiltinSymbol(wordAtCursor, scriptContext)
                    : global::FendaRen.Config.eSymbolType.eNone;
            switch(eSymbolType) {
            case eSymbolType.eFunction:
            case eSymbolType.eObsolete:
            case eSymbolType.eBuiltInVariable:
            case eSymbolType.eConstant:
                // event_inherited jumps to the parent's event instead of the manual when the
                // modifier preference is off, or when it is on and the modifier is held; if no
                // parent event can be opened it falls through to the manual.
                if(wordAtCursor == "event_inherited" && 
                    (!Core.Utils.Preferences.PreferencesManager.Get<bool>("machine.General Settings.Input.eventInheritedModifier", false)
                    || _ctrlPressed)
                    && TryOpenParentEvent()) {
                    return;
                }
                Command.execute("show_function_help", wordAtCursor,
                                _bShowHelpHome);
                break;
            case eSymbolType.eMacro:
            case eSymbolType.eEnum:
            case eSymbolType.eEnumEntry: {
                // Macros and enums open where the view says they are defined, using the script
                // path and position it reports; without a resource and script nothing opens.
                object res = m_docView.GetResourceForSymbol(
                        eSymbolType,
                        wordAtCursor,
                        scriptContext,
                        out string script,
                        out lineNum,
                        out charNum);
                if(res != null && !string.IsNullOrEmpty(script)) {
                    ResourceBase wordId = ResourcesHelper.GetResourceIdsFromScriptPath(
                            res as
                            ResourceBase, script,
                            out ResourceBase subId);
                    if(wordId != null) {
                        OpenResourcePreview(wordId, GetParentWindow(),
                                            lineNum, charNum,
                                            wordAtCursor,
                                            script,
                                            subId);
                        return;
                    }
                }
            }
            break;
            case eSymbolType.eVariable:
                // Variables are looked up first on the document's object and its parents, then on
                // the selected room instance.
                if(!TryOpenObjectVariable((m_docView.GetDocument().Resource as
                    GMObject),
                                         wordAtCursor)) {
                    TryOpenInstanceVariable(wordAtCursor);
                }
                break;
            default:
                // Unknown words open the help home page only when asked to, and send an analytic
                // carrying the word.
                if(_bShowHelpHome) {
                    Command.execute("show_help");
                    IDE.SendHelpAnalytic("FunctionHelp", wordAtCursor);
                }
                break;
            }
        }

        //returns true if _variable exists in _obj or inherited from it, and
        //opens it in the object's properties window
        private bool TryOpenObjectVariable(GMObject _obj, string _variable) {
            if(_obj == null) {
                return false;
            }
            // Walks from the object up its parent chain; at each level its own properties are
            // checked before overridden ones, so the nearest object that names the variable is
            // opened.
            for(GMObject obj = _obj; obj != null; obj = obj.parentObjectId) {
                ResourceList<GMObjectProperty> properties = obj.properties;
                if(properties != null) {
                    foreach(GMObjectProperty p in properties) {
                        if(p.varName == _variable) {
                            SolbeTec.Utils.SearchReplace.Open(new Result {
                                ObjectVariableName = _variable,
                                resource = obj,
                                type = ResultType.OBJECT
                            });
                            return true;
                        }
                    }
                }
                ResourceList<GMOverriddenProperty> overridenProperties =
                        obj.overriddenProperties;
                if(overridenProperties != null) {
                    foreach(GMOverriddenProperty p in overridenProperties) {
                        if(p.varName == _variable) {
                            SolbeTec.Utils.SearchReplace.Open(new Result {
                                ObjectVariableName = _variable,
                                resource = obj,
                                type = ResultType.OBJECT
                            });
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        //returns true if _variable exists in room instance that is currently selected, 
        //or its object, and opens it in the properties window
        private bool TryOpenInstanceVariable(string _variable) {
            // Applies only when the document belongs to a room and its sub-resource is a room
            // instance.
            Document doc = m_docView.GetDocument();
            ResourceBase room = doc.Resource;
            if(room is not GMRoom) {
                return false;
            }

            var roomInst = doc.Subresource as GMRInstance;
            if(roomInst == null) {
                return false;
            }

            // The instance's own overrides are checked before the object definitions.
            var overridenProperties = roomInst.properties;
            if(overridenProperties != null) {
                foreach(GMOverriddenProperty p in overridenProperties) {
                    if(p.varName == _variable) {
                        SolbeTec.Utils.SearchReplace.Open(new Result
                        {
                            ObjectVariableName = _variable,
                            resource = room,
                            subresource = roomInst,
                            type = ResultType.ROOM_INST_VAR
                        });
                        return true;
                    }
                }
            }

            // Falls back to the object the instance was made from, including that object's
            // parents.
            return TryOpenObjectVariable(roomInst.objectId, _variable);
        }

        private bool TryOpenParentEvent() {
            Document doc = m_docView.GetDocument();
            ResourceBase ev = doc.Resource;
            ResourceBase evId = doc.Subresource;
            // Succeeds only when the document is an object event that the object's event list
            // contains and a parent supplies an inherited version of it.
            GMObject obj = ev as GMObject;
            if(obj == null) { return false; }
            if(obj.eventList == null) { return false; }
            GMEvent _event = obj.eventList.FirstOrDefault(x => x == evId);
            if(_event == null) { return false; }
            GMObject parentObj;
            GMEvent inheritedEvent = obj.FindInheritedEvent(_event, out parentObj);
            if(inheritedEvent == null) { return false; }
            // A preference decides whether the parent object opens on its own or straight at the
            // inherited event.
            if (Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.Text Editors.OpenObjectEventsFullScreen",false)) {
                Command.execute("open_object_editor", parentObj);
            }
            else {
                Command.execute("open_object_editor", parentObj, inheritedEvent);
            }
            return true;
        }

        private ResourceBase GetResourceAtCursor(out string _wordAtCursor,
                out string _context) {
            string wordAtCursor = null;
            string scriptContext = null;
            ResourceBase resourceId = null;
            if(m_docView != null) {
                // The word is looked up as a project resource only when it has no context, so a
                // word that follows a qualifier yields null here.
                wordAtCursor = m_docView.GetWordAtCursor(out scriptContext);
                if(wordAtCursor != null && string.IsNullOrEmpty(scriptContext)) {
                    resourceId = ProjectManager.Current?.FindResourceByName(
                            wordAtCursor);
                }
            }
            _wordAtCursor = wordAtCursor;
            _context = scriptContext;
            return resourceId;
        }

        public void AddMenuOptions(ContextMenu _menu) {
            ResourceBase res = GetResourceAtCursor(out string word, out string _);
            // A resource at the cursor adds a Show Resource entry, but only when the parent window
            // belongs to a workspace chain; otherwise a plain word adds a manual entry labelled
            // with the Open Manual hotkey.
            if(res != null) {
                if(IDE.WindowManager.FindParentChain(GetParentWindow()) != null) {
                    _menu.AddSeparator();
                    _menu.AddLocalisedEntry("CodeWindow_Menu_ShowResource",
                                            null,
                                            null,
                                            delegate() {
                        OpenResourcePreview(res,
                                            GetParentWindow());
                    });
                }
            } else if(word != null) {
                _menu.AddSeparator();
                _menu.AddLocalisedEntry("CodeWindow_Menu_Help",
                                        null,
                                        "Open Manual",
                                        delegate() {
                    Command.execute("show_function_help", word, true);
                });
            }
            // Breakpoint and convert entries are added only for gml files, compared in lower case,
            // and only when AllowConvertToDnD is set; the convert entry is made inactive when the
            // view is not editable.
            string extension = DocumentView.GetDocument().CodeDef.m_extension;
            if(extension != null && extension.ToLower() == "gml" && AllowConvertToDnD) {
                _menu.AddSeparator();
                _menu.AddLocalisedEntry("Breakpoint_MenuToggle", null, ToggleBreakpointHotkey, ToggleBreakpoint);
                _menu.AddSeparator();
                MenuEntry entry = _menu.AddLocalisedEntry("TextEditorPanel_ConvertToGMLVisual",
                        delegate() {
                    Document doc = DocumentView.GetDocument();
                    ConvertScriptToDnD(this, doc.SourceFile, doc.Resource, doc.Subresource,
                            IDE.WindowManager.FindContainingWorkspace(this));
                });
                if(!DocumentView.Editable) {
                    entry.Active = false;
                }
            }
        }

        private static void ConvertScriptToDnD(GUIBase _panel, string _document,
                ResourceBase _resourceId, ResourceBase _subresourceId,
                TabItem _workspace) {
            // A null resource does nothing. Otherwise the resource is saved, its tabs are closed,
            // and the close callback switches it to DnD and requests a project save.
            if(_resourceId == null) {
                return;
            }
            _resourceId.Save();
            DocumentTabItem.CloseTabs(_document, delegate(bool _closedAny) {
                ResourcesHelper.SetDnD(_resourceId, _subresourceId, true);
                SolbeTec.Resources.FileIO.RequestProjectSave();
                // The document is reopened only if a tab was closed, in this panel's document
                // window or else in an editor window found or created in the workspace.
                if(!_closedAny) {
                    return;//Not open anywhere so no need to reopen
                }
                DocumentWindow window = _panel.GetParentWindow() as DocumentWindow;
                if(window == null) {
                    window = DocumentWindow.FindOrCreateEditorWindow(out _, _workspace, false, false);
                }
                if(window != null) {
                    window.OpenDocumentTab(_resourceId, _subresourceId, _document);
                }
            });
        }

        private void OpenResourcePreview(ResourceBase _res, GUIBase _parentWin,
                                         int _line = -1, int _column = -1,
                                         string _word = "",
                                         string _script = "",
                                         ResourceBase _subId = null,
                                         string _dndHash = null) {
            // While debugging, scripts, objects, timelines and rooms open in the debugger view
            // instead; scripts get no sub-resource, the others get _subId.
            if(IDE.Debugging) {
                switch(_res) {
                case GMScript:
                    Command.execute("OpenDebuggerViewFromTextEditor",
                                    _res,
                                    null);
                    return;
                case GMObject:
                    Command.execute("OpenDebuggerViewFromTextEditor",
                                    _res,
                                    _subId);
                    return;
                case GMTimeline:
                    Command.execute("OpenDebuggerViewFromTextEditor",
                                    _res,
                                    _subId);
                    return;
                case GMRoom:
                    Command.execute("OpenDebuggerViewFromTextEditor",
                                    _res,
                                    _subId);
                    return;
                }
            }

            // if we're in full screen mode, we want to open the resource in the full screen window
            DocumentWindow parentDocumentWindow = _parentWin as DocumentWindow;
            if(parentDocumentWindow != null && parentDocumentWindow.IsFullscreen()) {
                GMScript script = _res as GMScript;
                GMShader shader = _res as GMShader;

                TextDocumentTabItem tab = null;
                if(script != null) {
                    tab = (TabItem)parentDocumentWindow.ShowOrAddScriptTab(script) as TextDocumentTabItem;
                } else if(shader != null) {
                    tab = (TabItem)parentDocumentWindow.ShowOrAddShaderTabs(shader) as TextDocumentTabItem;
                }

                DocumentView docView = tab?.GetDocument();
                if(docView != null && -1 != _line && -1 != _column) {
                    docView.GotoPositionInEditor(_word, _line-1, _column-1);
                }

                if(tab != null) {
                    return;
                }
            }

            // The script already shown in this tab only moves the caret.
            if(AssociatedTab != null && AssociatedTab.AssociatedResource ==
               _res && _res is GMScript) {
                if(_column != -1 && _line != -1) {
                    m_docView.GotoPositionInEditor(_word, _line-1,
                                                   _column - 1);
                }
            } else {
                // Any other resource goes to its type's default editor command with a search
                // result. Positive 1-based positions become 0-based, while -1 and 0 pass through
                // unchanged; types without a default editor command are not opened.
                Result searchData = new Result();
                searchData.subresource = _subId;
                searchData.script = _script;
                searchData.lineNum = (_line > 0 ? (_line - 1) : _line);
                searchData.charNum = (_column > 0 ? (_column - 1) : _column);
                searchData.matched = _word;
                if(_parentWin != null && IDE.WindowManager.FindParentChain(
                            _parentWin) != null) {
                    searchData.parentChain = _parentWin;
                }
                searchData.DnDHash = _dndHash;
                string defaultEditor = IDEAssetData.GetData(
                        _res.GetType().Name)?.defaultEditorCommand;
                if(!string.IsNullOrEmpty(defaultEditor)) {
                    List<ResourceBase> ress = new List<ResourceBase> {
                        _res
                    };
                    Command.execute(defaultEditor, ress, searchData);
                }
            }
        }

        protected void TextEditorPanel_MouseDownEvent(float _mousex,
                float _mousey, Core.Utils.eMouseButtons _buttons) {
            // Screen coordinates are stored for the click-versus-drag test and the breakpoint hit
            // test done on release.
            m_mouseDownPos.x = WindowManager.MouseX;
            m_mouseDownPos.y = WindowManager.MouseY;
            // A press while a fold-start marker is hovered toggles that fold.
            if(HighlightedFoldId != -1) { //show or hide fold
                m_docView.ToggleFold(HighlightedFoldId);
            }
        }

        protected void TextEditorPanel_MouseUpEvent(float _mousex, float _mousey,
                Core.Utils.eMouseButtons _buttons) {
            // Release handling depends on which button flag was set and is now up: right opens the
            // context menu at the pointer, middle may show help, and left may toggle a breakpoint.
            if((SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right &&
                    (_buttons & Core.Utils.eMouseButtons.Right) == 0) {
                ShowContextMenu(false);
            } else if((SysFlags & eSystemFlags.Mouse_Middle) ==
                    eSystemFlags.Mouse_Middle &&
                    (_buttons & Core.Utils.eMouseButtons.Middle) == 0) {
                // A middle release counts as a click when the pointer moved at most 1 px on each
                // axis; help is then shown only if the clicked line is the cursor line.
                float mp = Math.Abs(m_mouseDownPos.x - WindowManager.MouseX);
                float ma = Math.Abs(m_mouseDownPos.y - WindowManager.MouseY);
                //no drag when down/up
                if(mp <= 1 && ma <= 1) {
                    Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey,
                            out _mousex, out _mousey);
                    ClipPosToCursorPos((int)_mousex, (int)_mousey, out _, out int line);
                    if(m_docView.CursorPos.Line == line) {
                        ShowResourceHelp(false,
                                         Hotkey.IsPressed("Open Parent Event"));
                    }
                }
            } else if((SysFlags & eSystemFlags.Mouse_Left) == eSystemFlags.Mouse_Left &&
                    (_buttons & Core.Utils.eMouseButtons.Left) == 0) {
                //Check if the mouse was clicked in breakpoint area
                if(_mousex >= m_breakpointGutterArea.left+40 && _mousex <= m_breakpointGutterArea.right+24) {
                    // The press position is converted and checked against the breakpoint column
                    // too, so a drag that started elsewhere does not toggle; the toggle happens
                    // only when the pressed line is the cursor line.
                    Layout.ConvertScreenPositionToRelative(m_mouseDownPos.x, m_mouseDownPos.y,
                        out float _x, out float _y);
                    if(_x >= m_breakpointGutterArea.left && _x <= m_breakpointGutterArea.right + 24) {
                        Layout.ConvertRelativePositionToChildSpace(_x, _y, out _mousex, out _mousey);
                        ClipPosToCursorPos((int)_mousex, (int)_mousey, out _, out int line);
                        int lineNum = m_docView.CursorPos.Line;
                        if(line == lineNum) {
                            ToggleBreakpoint();
                        }
                    }
                }
            }
        }

        private void ShowContextMenu(bool atTextCursor) {
            // Does nothing when the document's options disable context menus.
            if(!m_docView.GetDocument().Options.EnableContextMenu) {
                return;
            }
            int absoluteX;
            int absoluteY;
            if(atTextCursor) {
                // From the keyboard the menu opens one line below the caret; from the mouse, at
                // the pointer.
                CursorPosToClipPos(m_docView.CursorPos.DisplayX, m_docView.CursorPos.Line,
                                   out int cx, out int cy);
                absoluteX = (int) AbsoluteClipRect.x + cx;
                absoluteY = (int) (AbsoluteClipRect.y + cy + LineHeight);
            } else {
                absoluteX =  WindowManager.MouseX;
                absoluteY =  WindowManager.MouseY;
            }
            // Without a gadget-specific ContextMenu, the editor manager builds and shows the
            // default one.
            if(ContextMenu == null) {
                TextEditorManager.ShowContextMenu(absoluteX, absoluteY,
                                                  m_docView,
                                                  this);
            } else {
                ContextMenu.ActivateMenuAtDesktopPos(absoluteX, absoluteY, this);
            }
        }

        private void SetCursor() {
            // Pushes at most once; the ID is kept so RemoveCursor removes exactly that entry.
            if(m_cursorID == -1) {
                m_cursorID = IDE.WindowManager.PushCursor(
                        global::Core.CoreOS.Graphics.MouseCursor.IBeam);
            }
        }

        private void RemoveCursor() {
            if(m_cursorID != -1) {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
            }
        }

        protected void TextEditorPanel_MouseLeaveEvent(float _mousex, float _mousey,
                Core.Utils.eMouseButtons _buttons) {
            RemoveCursor();
        }

        protected void TextEditorPanel_MouseMoveEvent(float _mousex, float _mousey,
                Core.Utils.eMouseButtons _buttons) {
            // Pointer handling runs only while the mouse is inside the panel and a view is set.
            if((SysFlags & eSystemFlags.MouseIn) != 0 &&
                    m_docView != null) {
                bool overSelection = false;

                Core.Utils.rect areaRect = Layout.GetRelativeAreaRect(2);
                Core.Utils.rect contentRect = RelativeContentRect;
                // Mouse position relative to the content area; only points right of the gutter and
                // margin and inside the area are mapped to text.
                int mouseX = (int)Math.Floor(_mousex - areaRect.x - contentRect.x);
                int mouseY = (int)Math.Floor(_mousey - areaRect.y - contentRect.y);
                float gutterWidth = GetGutterWidth(true);
                if(mouseX >= gutterWidth && mouseX < areaRect.w &&
                        mouseY >= 0 && mouseY < areaRect.h) {
                    ClipPosToCursorPos(mouseX, mouseY,
                                       out int cursorX, out int row);
                    // The I-beam is pushed when the point maps to text outside the selection and
                    // removed otherwise, including over the gutter.
                    overSelection = !m_docView.PositionInSelection(cursorX,
                            row);
                }
                if(overSelection) {
                    SetCursor();
                } else {
                    RemoveCursor();
                }

                // Fold hover: x is measured from the end of the plug-in columns and y gets the
                // sub-line scroll added so it indexes render rows; scroll 40 at 16 px with mouse y
                // 10 gives 18, row 1. Only fold-start rows within the fold margin plus width
                // count, anywhere else clears the highlight.
                if(m_renderData != null &&
                        m_renderData.ShowFoldRegions) {
                    int newFoldId = -1;
                    float xPos = mouseX - (int)GetGutterWidth(false);
                    float yPos = mouseY + (m_scrollOffset.y % LineHeight);
                    float colWidth = FoldAreaMargin.ToPixels(this)
                            + FoldAreaWidth.ToPixels(this);
                    int itemFromTop = (int)(yPos / LineHeight);
                    if(itemFromTop >= 0
                            && itemFromTop < m_renderData.TextLines.Count) {
                        RenderData.TextLine tl =
                                m_renderData.TextLines[itemFromTop];
                        if(tl.FoldRegionId >= 0
                                && tl.bFoldStart
                                && xPos >= 0
                                && xPos < colWidth) {
                            newFoldId = tl.FoldRegionId;
                        }
                    }
                    HighlightedFoldId = newFoldId;
                }
            }
        }

        protected void TextEditorPanel_ProcessEvent(TimeSpan _deltatime) {
            // Skipped when blinking is off. The timer wraps at two phases, so at 500 ms it cycles
            // every 1000 ms with the caret shown for the first 500.
            float blinkTime = BlinkTimeMS;
            if(blinkTime < float.MaxValue) {
                bool originalValue = DrawCursor();
                // While the application is in the background the timer is parked at two phases,
                // which fails the test in DrawCursor and keeps the caret hidden.
                if(Graphics.DesktopManager.IsApplicationBackground()) {
                    m_cursorTimer = blinkTime * 2f;
                } else {
                    m_cursorTimer = (m_cursorTimer +
                            (float)_deltatime.TotalMilliseconds) % (blinkTime * 2f);
                }
                // A redraw is requested only when visibility flips, not every frame.
                if(originalValue != DrawCursor()) {
                    RequireRender = true;
                }
            }
        }

        protected bool DrawCursor() {
            return m_focused && m_cursorTimer < BlinkTimeMS;
        }

        protected void TextEditorPanel_ProcessInput() {
            // After input each frame, the code-completion window receives the render data, line
            // height, text start, scroll offset and visible range.
            m_codeCompletion?.UpdateCodeCompletion(
                    m_renderData, LineHeight, GetGutterWidth(true), m_scrollOffset,
                    TopLine, GetVisibleLineCount());
        }
        //---------------------------------------------------------------
        /// <summary>
        /// Catches the text change event to update the text positions
        /// </summary>
        protected void TextEditorPanel_ProcessText() {
            if(m_docView != null) {
                // The panel background follows the style's background colour.
                ITextStyleConfig cfg = m_docView.GetStyleData();
                if(cfg != null && // null at beginning of veritical tabbing
                        ContentColour.Value !=
                        cfg.BackgroundColour.Value) {
                    ContentColour = cfg.BackgroundColour;
                }
                // Refreshed after each layout so scroll sizes follow folding and edits.
                m_visibleLineCount = m_docView.GetVisibleLineCount();
                UpdateIntellisenseStatusBar(m_docView);
            }
        }

        protected void TextEditorPanel_Render(TimeSpan _deltatime,
                Core.Utils.rect _contentArea) {
            
            ResourceBase resource = AssociatedTab?.LookupResource;

            if(m_docView != null) {
                // One extra line covers the partial row at the bottom when the scroll sits between
                // lines.
                m_renderData = m_docView.GetRenderData(TopLine, MaxVisibleLines + 1);
                //
                //	Need to go through gutter plugins - this needs to be done at render time
                //	as there's no guarantee that the rendering is going to be done per
                //	frame.
                if(ShowGutter) {
                    // Each plug-in is told its left x: the content left plus the border plus the
                    // widths and spacings of the plug-ins before it.
                    float tw = GutterBorder.ToPixels(this);
                    float gx = _contentArea.left;
                    foreach(IGutterPlugin plugin in TextEditorManager
                                    .GutterPlugins) {
                        int recw = plugin.GetWidth(m_docView,
                                                   DPIPixelToScreenConversion);
                        float ssx = gx + tw;
                        plugin.Setup(m_docView, resource, ssx);
                        tw += recw + GutterPluginSpacing.ToPixels(this);
                    }
                }
            }

            // Recomputed every render so plug-ins that change width are picked up before anything
            // is drawn.
            CalcGutterWidth();
            //
            float gutterWidth = GetGutterWidth(false);
            float textMargin = gutterWidth + TextMargin;

            Core.Utils.point drawPoint = null;
            if(m_renderData != null) {
                // One tab stop in pixels, space width times tab size, e.g. 8 * 4 = 32.
                float charWidth = m_renderData.StyleConfig.SpaceWidth *
                                      m_renderData.TabSize;
                bool cursorFlash = DrawCursor();
                int topLine = TopLine;
                // Text origin: right of gutter and margin, shifted left by the horizontal scroll
                // and up by the sub-line vertical scroll.
                drawPoint =
                        new Core.Utils.point(_contentArea.x + textMargin
                                 - m_scrollOffset.x,
                                 _contentArea.y
                                 - (m_scrollOffset.y % LineHeight));
                //Draw Tab Lines
                Core.Utils.Colour tabsColour = m_renderData.StyleConfig.TabLinesColour;
                // Tab guides start one tab stop right of the text origin and repeat every tab stop
                // across the width; a colour value of 0 turns them off.
                if(tabsColour.Value != 0 && m_renderData.ShowTabLines) {
                    Core.Utils.rect tabsLine = new Core.Utils.rect(charWidth,
                                                      _contentArea.y,
                                                      1,
                                                      _contentArea.h,
                                                      true);
                    tabsLine.x += drawPoint.x;
                    while(tabsLine.x <= _contentArea.w) {
                        TextRenderer.DrawRect(tabsLine, tabsColour);
                        tabsLine.x += charWidth;
                    }
                }
                if(DrawCurrentLineHighlight) {
                    // The highlight covers the text area at the cursor's render row, drawn only if
                    // that row is on screen.
                    int fromTopLine = m_renderData.CursorRenderLine;
                    if(fromTopLine >= 0 && fromTopLine <= MaxVisibleLines) {
                        TextRenderer.DrawRect(new Core.Utils.rect(
                                                      _contentArea.x + textMargin,
                                                      _contentArea.y
                                                      - (m_scrollOffset.y %
                                                         LineHeight)
                                                      + fromTopLine
                                                      * LineHeight,
                                                      _contentArea.w,
                                                      LineHeight,
                                                      true),
                                              m_renderData.StyleConfig
                                              .CurrentLineColour);
                        // Example: row 3, TopLine 2, 16 px lines and scroll 40 give (3 + 2) * 16 -
                        // 40 = 40, the same y the highlight was drawn at.
                        m_currentLineOffset =
                                ((fromTopLine + topLine) * LineHeight)
                                - m_scrollOffset.y;
                    }
                }
                if(m_renderData != null && m_renderData.ShowFoldRegions) {
                    // Fold highlights are drawn before the text so the text lands on top of them.
                    RenderFoldPoints(_contentArea, gutterWidth,
                                     _contentArea.y - (m_scrollOffset.y %
                                        LineHeight));
                }
                TextRenderer.DrawText(m_renderData, drawPoint, charWidth,
                        m_renderData.StyleConfig, cursorFlash);
            }
            //draw plugin area - this is done last so that it overwrites text that
            //scrolls beneath it
            if(gutterWidth > 0) {
                // The gutter rectangle is the content area cut down to the plug-in width.
                Core.Utils.rect gutterArea = new Core.Utils.rect(_contentArea)
                {
                    w = gutterWidth
                };
                RenderGutter(gutterArea, DPIPixelToScreenConversion);
            }
        }

        protected void RenderFoldPoints(Core.Utils.rect _contentArea, float panelx,
                float _topy) {
            if(m_renderData == null) {
                return;
            }

            float convert = DPIPixelToScreenConversion;
            // The marker column starts after the fold margin, and the vertical guide sits at its
            // centre: margin 1 and width 11 put it at xbase + 5.
            float foldwidth = FoldAreaWidth.ToPixels(this);
            float foldheight = CodeFoldPlus.Height.ToPixels(this);
            float foldmargin = FoldAreaMargin.ToPixels(this);
            float cy = _topy;
            float xbase = panelx + foldmargin;
            int iCurrLine = 0;
            //Draw vertical line
            float foldVLineX = xbase + (float)Math.Floor(foldwidth / 2.0f);
            float foldVLineWidth = Math.Max(1.0f, 1.0f * convert);
            // The guide runs from the top to the last rendered row or the page bottom, whichever
            // is shorter.
            float foldVLineLength = Math.Min(VerticalPageSize,
                                             m_renderData.TextLines.Count * LineHeight);
            float foldHLineWidth = xbase + foldwidth - foldVLineX;
            Graphics.Scene.DrawQuad(foldVLineX, 0,
                                    foldVLineWidth, foldVLineLength,
                                    FoldLineColour, null);
            float convert2 = DPIPixelToScreenConversion;
            foreach(var line in m_renderData.TextLines) {
                if(line.FoldRegionId >= 0) {
                    bool isHighlighted = HighlightedFoldId == line.FoldRegionId;
                    if(line.bFoldStart) {
                        // An expanded, hovered fold gets a tinted margin, a body highlight and an
                        // active guide from its start row to its end row; if the end row is not
                        // rendered the highlight runs to the page bottom.
                        if(isHighlighted && !line.bCollapsed) { //bg colour if expanded
                            int endFoldIndex =
                                    m_renderData.TextLines.FindIndex(iCurrLine,
                                            tl => tl.LineNumber >=
                                            line.RegionEndLine);
                            float h_new = 0.0f;
                            if(endFoldIndex < 0) {
                                h_new = VerticalPageSize - cy;
                            } else {
                                // A start at row 2 and an end at row 6 give (6 - 2 + 1) * 16 = 80
                                // px.
                                h_new = (endFoldIndex - iCurrLine + 1)
                                        * LineHeight;
                            }
                            //highlight area
                            Graphics.Scene.DrawQuad(
                                    panelx,
                                    cy,
                                    foldwidth + foldmargin,
                                    h_new,
                                    FoldMarginColour,
                                    null);
                            //bg highlight
                            Graphics.Scene.DrawQuad(
                                    xbase + foldwidth,
                                    cy,
                                    _contentArea.w,
                                    h_new,
                                    m_renderData.StyleConfig.CurrentLineColour,
                                    null);
                            //vertical line
                            Graphics.Scene.DrawQuad(foldVLineX, cy,
                                                    foldVLineWidth,
                                                    h_new, FoldLineActiveColour,
                                                    null);
                        }
                        // The marker box is centred vertically in the row.
                        int ccpY =
                                (int)(cy + ((LineHeight - foldheight) / 2.0f));
                        GUIStyle plusMinus;
                        if(line.bCollapsed) {
                            plusMinus = isHighlighted
                                    ? CodeFoldPlusOver
                                    : CodeFoldPlus;
                        } else {
                            plusMinus = isHighlighted
                                    ? CodeFoldMinusOver
                                    : CodeFoldMinus;
                            // Expanded markers are drawn over a filled square so the guide line
                            // does not show through the box.
                            Core.Utils.Colour colourSquare =
                                    isHighlighted
                                    ? FoldMarginColour
                                    : m_renderData.StyleConfig.BackgroundColour;
                            Graphics.Scene.DrawQuad(
                                    xbase,
                                    ccpY,
                                    foldwidth,
                                    foldheight,
                                    colourSquare,
                                    null);
                        }
                        plusMinus.Frame.RenderFrame(xbase, ccpY, foldwidth,
                                                    foldheight,
                                                    plusMinus.ContentColour,
                                                    convert2);
                    } else {
                        // Rows inside a region that are not its start get a 1 px tick from the
                        // guide to the column edge along the bottom of the row.
                        Core.Utils.Colour boxColour = isHighlighted
                                ? FoldLineActiveColour
                                : FoldLineColour;
                        Graphics.Scene.DrawQuad(foldVLineX,
                                                cy + LineHeight - 1,
                                                foldHLineWidth, 1,
                                                boxColour,
                                                null);
                    }
                }
                cy += LineHeight;
                iCurrLine++;
            }
        }

        protected void TextEditorPanel_OnDocumentRefresh() {
            // Layout is dirtied so the scroll area picks up the new content size.
            RequireRender = true;
            DirtyLayout();
        }

        protected void TextEditorPanel_OnDocumentChanged(DocumentView _view) {
            if(m_docView != null) {
                // The visible line count is refreshed before the redraw so the scroll range
                // matches the edited text.
                m_visibleLineCount = m_docView.GetVisibleLineCount();
            }
            RequireRender = true;
            DirtyLayout();
        }

        protected void TextEditorPanel_OnDocumentModifiedStateChanged(Document _doc,
                bool _bModified) {
            if(AssociatedTab != null) {
                string label = AssociatedTab.Label;
                // The modified marker is a leading '*'. It is added or stripped only when needed,
                // so repeated events never stack it.
                // an edit marks the script or event changed, as the other editors do, so the save writes it
                if(_bModified)
                    AssociatedTab.LookupResource?.Throw_Change("document");
                // Only the first character is stripped, so a label that carried the marker loses
                // exactly that one '*'.
                if(_bModified && !AssociatedTab.Label.StartsWith("*")) {
                    AssociatedTab.Label = "*" + label;
                } else if(!_bModified && AssociatedTab.Label.StartsWith("*")) {
                    AssociatedTab.Label = label[1..];
                }
            }
        }

        protected void TextEditorPanel_OnSelectionChanged(DocumentView _docView) {
            RequireRender = true;
        }

        protected void TextEditorPanel_OnFoldStateChanged() {
            // Keeps the same first text line at the top after folding: its new visible index times
            // line height, plus the old sub-line offset. First line now at index 10, 16 px lines
            // and old scroll 43 give 160 + 11 = 171.
            if(m_renderData != null && m_renderData.TextLines.Count > 0) {
                m_visibleLineCount = m_docView.GetVisibleLineCount();
                int firstLine = m_renderData.TextLines[0].LineNumber;
                int visLine = m_docView.GetVisibleLineIndex(firstLine);
                float offset = m_scrollOffset.y % LineHeight;
                m_scrollOffset.y = (visLine * LineHeight) + offset;
            }
        }

        protected void TextEditorPanel_OnCursorMoved(DocumentView _doc,
                CursorMovedArgs _args) {
            // Cursor moves redraw, dirty the layout and restart the blink so the caret shows at
            // once.
            RequireRender = true;
            DirtyLayout();
            m_cursorTimer = 0.0f;
            //If panel has not been rendered (IE for panels on startup windows)
            //Postpone calc until after layout.
            //Won't happen every time because of deferred load of text panels in
            //documents
            if(AbsoluteContentRect.h == 0) {
                WindowManager.OnPostLayout.DoOnce(() => {//fixed delay on screen
                    //update issue
                    HandleCursorMoved(_args);
                });
            } else {
                HandleCursorMoved(_args);
            }
        }

        public void ScrollToCursor() {
            // Runs the cursor handling again at the current position with the default move type,
            // so the view scrolls to the caret.
            CursorPos pos = m_docView?.CursorPos;
            if(pos != null) {
                HandleCursorMoved(new CursorMovedArgs(pos.Line,
                                                      pos.Column,
                                                      pos.DisplayX,
                                                      CursorMovedArgs.eMoveType.Default));
            }
        }
        protected void TextEditorPanel_OnScroll(float _direction) {
            RequireRender = true;
            //this call is required to make sure that any template height
            //cache which has
            //now changed will be invalidated.
            DirtyLayout();
            //Do NOT use RelativeContentRect here. We are scrolling in regular
            //DPI pixels, not our
            //dynamic DPI resolution.
            float offset = VerticalScrollValue + (LineHeight * _direction);
            // Each unit of direction moves one line height: -3 at 16 px scrolls up 48 px.
            Scroll(eGUIDirection.Vertical, offset);
        }
        //---------------------------------------------------------------
        protected void HandleCursorMoved(CursorMovedArgs _args) {
            //Scroll to cursor
            if(m_docView == null) {
                return;
            }
            // Render data may not exist yet, for example right after a view is assigned, so it is
            // built here for the current top line.
            if(m_renderData == null) {//no copy yet - get it now
                m_renderData = m_docView.GetRenderData(TopLine, MaxVisibleLines + 1);
            }
            int topActualLine = TopLine;
            //Cursor must be visible and updated to pan
            bool bTestCursor = !(RelativeContentRect.h == 0f);
            // Visible index of the target line: from its render row when it is rendered, otherwise
            // from the view, which accounts for folds.
            int visibleRenderLine =
                    m_renderData.TextLines.FindIndex(
                            _tl => _tl.LineNumber == _args.Line);
            int visibleIndex = visibleRenderLine >= 0
                    ? topActualLine + visibleRenderLine
                    : m_docView.GetVisibleLineIndex(_args.Line);
            if(bTestCursor) {
                // MaintainViewOffset places the line at the same screen offset the cursor line had
                // at the last render.
                if(_args.MoveType == CursorMovedArgs.eMoveType.MaintainViewOffset) {
                    m_scrollOffset.y = (visibleIndex * LineHeight) -
                                       m_currentLineOffset;
                } else {
                    if(visibleRenderLine < 0
                       && (_args.MoveType ==
                           CursorMovedArgs.eMoveType.CentreInView
                           || _args.MoveType ==
                           CursorMovedArgs.eMoveType.ViewTop)) {
                        if(_args.MoveType ==
                                CursorMovedArgs.eMoveType.CentreInView) {
                            // Centring applies only to off-screen targets. Index 100 with 19
                            // visible lines gives min(100 - 9 + 1, 99) = 92; the second term keeps
                            // at least one line above the target.
                            int topLine =
                                    Math.Min(visibleIndex
                                                 - (MaxVisibleLines / 2)
                                                 + 1,
                                             visibleIndex - 1);
                            m_scrollOffset.y = topLine * LineHeight;
                        } else if(_args.MoveType ==
                                CursorMovedArgs.eMoveType.ViewTop) { //at an offscreen fold
                            // ViewTop leaves two lines above the target and never scrolls above
                            // zero.
                            int topLine = Math.Max(visibleIndex - 2, 0);
                            m_scrollOffset.y = topLine * LineHeight;
                        }
                    } else {
                        // Otherwise scroll only as far as needed. With a 300 px page, 16 px lines
                        // and scroll 200, index 30 sits at 280 and fits (300 - 296 = 4); index 31
                        // sits at 296, giving -12, so the scroll becomes 212.
                        float offsetY = (visibleIndex + 0)   * LineHeight - m_scrollOffset.y;
                        float offsetY2 = VerticalPageSize - (offsetY + LineHeight);
                        if(offsetY < 0) {
                            m_scrollOffset.y += offsetY;
                        } else if(offsetY2 < 0) {
                            m_scrollOffset.y -= offsetY2;
                        }
                    }
                }
                // Clamped to the content height plus two spare lines, the same height
                // TotalScrollAreaRect reports.
                float maxScroll = Math.Max(0, (m_visibleLineCount + 2) * LineHeight -
                                               VerticalPageSize);
                m_scrollOffset.y = Core.Utils.MathHelper.Clamp(m_scrollOffset.y, 0, maxScroll);
            }
            float gutterWidth = GetGutterWidth(true);
            if(bTestCursor) {
                // Width left for text: clip width less gutter, less the first scroll bar when it
                // is enabled, converted to child space.
                float avail = RelativeClipRect.w - gutterWidth;
                ScrollBar horizBar = ScrollBars[0];
                if(horizBar != null && !horizBar.Disabled) {
                    avail -= ScrollBars[0].RelativeContentRect.w;
                }
                avail = Layout.ConvertRelativeValueToChildSpace(avail);
                // Past the left edge the view jumps left by a fraction of the width: avail 400,
                // increment 0.25 and x 50 give max(0, 50 - 100) = 0.
                if(_args.DisplayX < m_scrollOffset.x) {
                    m_scrollOffset.x =
                            Math.Max(0, _args.DisplayX - (avail * CursorHorizontalIncrement));
                } else if(_args.DisplayX >= (m_scrollOffset.x + avail)
                          && m_renderData != null) {
                    // Past the right edge it aims a fraction beyond the caret but not past the
                    // content width: x 500, avail 400 and content 800 give min(800, 600) = 600, so
                    // the scroll becomes 200.
                    float represented = Math.Min(Math.Max(TotalScrollAreaRect.w - gutterWidth,
                                                     _args.DisplayX),
                                            _args.DisplayX + (avail * CursorHorizontalIncrement));
                    m_scrollOffset.x = represented - avail;
                }
            }
            //print the caret position
            if(m_intellisense_pos != null) {
                Document doc = m_docView.GetDocument();
                m_intellisense_pos.LocalisationCaption = "TextEditor_StatusText";
                // Shown positions are 1-based; the display column counts space widths, so x 80
                // with 8 px spaces gives 11.
                int count_for_display = m_renderData != null
                        ? (int)Math.Round(_args.DisplayX /
                                  m_renderData.StyleConfig.SpaceWidth) + 1
                        : 0;
                m_intellisense_pos.LocalisationArguments = new string[]{
                    (_args.Line+1).ToString(),
                    doc.GetLineCount().ToString(),
                    count_for_display.ToString(),
                    (_args.Column+1).ToString()
                };
                
                // Negative positions are clamped only after the label text is built, just before
                // the status string lookup.
                if (0 > _args.Line) {
                    _args.Line = 0;
                }
                if (0 > _args.Column) {
                    _args.Column = 0;
                }
                
                m_intellisense_function.Caption = doc.CodeDef.GetStatusBarString(doc, _args.Line,
                        _args.Column, m_intellisense_function.ContentColour);
            }
            // Once the panel has scrolled, the enclosing workspace area may still need panning to
            // bring the caret into view.
            PanToKeepCaretVisible(_args.DisplayX, _args.Column, visibleIndex, gutterWidth);
        }

        private void PanToKeepCaretVisible(float _cursorDisplayX, int _cursorColumn,
            int _visibleLine, float gutterWidth) {
            // Works only when the parent window's chain sits inside a workspace area.
            WorkspaceChain chain = IDE.WindowManager.FindParentChain(GetParentWindow());
            WorkspaceArea area = null;
            if (chain != null)
            {
                area = chain.parent as WorkspaceArea;
            }

            if (area != null) {
                // Caret offset from the panel's top-left, clamped into its content rect, then
                // scaled by the area's clip scale into absolute coordinates.
                float distanceToCursorXunClamped = 
                        _cursorDisplayX - m_scrollOffset.x + gutterWidth;
                float distanceToCursorYunClamped = 
                        (_visibleLine * LineHeight) - m_scrollOffset.y;
                float distanceToCursorX = 
                        Core.Utils.MathHelper.Clamp(distanceToCursorXunClamped, 0,
                                         RelativeContentRect.w);
                float distanceToCursorY = 
                        Core.Utils.MathHelper.Clamp(distanceToCursorYunClamped, 0,
                                         RelativeContentRect.h);
                float fScale = area.Layout.ClipScale;
                Core.Utils.point cursorInWindow = new Core.Utils.point(
                        (distanceToCursorX * fScale) + AbsoluteClipRect.x,
                        (distanceToCursorY * fScale) + AbsoluteClipRect.y);
                float textSize = LineHeight * fScale;
                //Get the cursor test with this positions.
                Core.Utils.rect cursorBound = new Core.Utils.rect(cursorInWindow.x - textSize,
                                                cursorInWindow.y - 1.0f,
                                                textSize*2,
                                                textSize+2,
                                                true);
                //Try and pan within this parent. (cursorBound is absolute)
                Core.Utils.rect areaBound = area.AbsoluteClipRect;
                // Pans only when that box pokes out of the area. The move is the overshoot plus
                // one line height of slack, with another line at column 0, divided by the clip
                // scale to give a new clip offset.
                Core.Utils.rect totalBound = Core.Utils.rect.Union(areaBound, cursorBound);
                if (totalBound.w > areaBound.w || totalBound.h > areaBound.h) {
                    float changeInX = 0;
                    float changeInY = 0;
                    float lineHeight = LineHeight;
                    if (cursorBound.x < areaBound.x) {
                        changeInX = cursorBound.x - areaBound.x - lineHeight;
                        if(_cursorColumn <= 0) {
                            changeInX -= lineHeight;
                        }
                    } else if(cursorBound.right > areaBound.right) {
                        changeInX = cursorBound.right - areaBound.right + lineHeight;
                    }

                    if(cursorBound.y < areaBound.y) {
                        changeInY = cursorBound.y - areaBound.y - lineHeight;
                    } else if(cursorBound.bottom > areaBound.bottom) {
                        changeInY = 
                                cursorBound.bottom - areaBound.bottom + lineHeight;
                    }
                    Core.Utils.point newScroll = new Core.Utils.point(
                            area.Layout.ClipOffsetX + (changeInX / fScale),
                            area.Layout.ClipOffsetY + (changeInY / fScale));

                    area.PanToTarget(newScroll, false);
                }
            }
        }

        /// <summary>
        /// If the textPanel is not on screen (IE something has opened it), pan the
        /// window chain into view.
        /// </summary>
        private bool PanWindowIntoView() {
            // Off unless the FocusPan preference is set; returns true only when a pan was started.
            if(!Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.Text Editors.FocusPan",false)) {
                return false;
            }
            WorkspaceChain chain = IDE.WindowManager.FindParentChain(GetParentWindow());
            WorkspaceArea area = null;
            Window window = GetParentWindow();
            if(chain != null) {
                area = chain.parent as WorkspaceArea;
            }
            if(area != null && window != null) {
                Core.Utils.rect areaBound = area.AbsoluteClipRect;
                Core.Utils.rect windowBound = window.AbsoluteClipRect;
                Core.Utils.rect totalBound = Core.Utils.rect.Union(windowBound, areaBound);
                // Pans when the window pokes out of the area. A window 20..500 in an area 0..400
                // moves min(100, 20) = 20 so its left edge aligns. Above the area, it moves by the
                // larger of its top and bottom overshoot capped at zero, so a window overhanging
                // both edges does not move vertically.
                if(totalBound.w > areaBound.w || totalBound.h > areaBound.h) {
                    float changeInX = 0;
                    float changeInY = 0;
                    float fScale = area.Layout.ClipScale;
                    if (windowBound.x < areaBound.x) {
                        changeInX = windowBound.x - areaBound.x;
                    } else if(windowBound.right > areaBound.right) {
                        changeInX = Math.Min(windowBound.right - areaBound.right,
                                             windowBound.x - areaBound.x);
                    }
                    if(windowBound.y < areaBound.y) {
                        changeInY = Math.Min(Math.Max(windowBound.y - areaBound.y,
                                                      windowBound.bottom
                                                      - areaBound.bottom),
                                             0);                    
                    } else if(windowBound.bottom > areaBound.bottom) {
                        changeInY = Math.Min(windowBound.bottom -
                                             areaBound.bottom,
                                             windowBound.y - areaBound.y);
                    }
                    if(changeInX != 0 || changeInY != 0) {
                        Core.Utils.point target = new Core.Utils.point(
                                area.Layout.ClipOffsetX + (changeInX / fScale),
                                area.Layout.ClipOffsetY + (changeInY / fScale));
                        area.PanToTarget(target, true);
                        return true;
                    }
                }
            }
            return false;
        }

        private void UpdateIntellisenseStatusBar(DocumentView _doc) {
            Document doc = GetDocument();
            if(m_statusbar != null && doc != null) {
                // The status bar style shows whether the document currently compiles, and the
                // label shows OVR or INS for the shared overwrite mode.
                if(doc.CodeDef.CurrentlyCompiles(doc)) {
                    m_statusbar.StyleName = "compiles_status_bar";
                } else {
                    m_statusbar.StyleName = "does_not_compile_status_bar";
                }
                if(m_statusOverwriteLabel != null) {
                    m_statusOverwriteLabel.Caption = TextEditorManager.TheCodeEditor
                            .OverwriteMode ? "OVR" : "INS";
                }
            }
        }
        //---------------------------------------------------------------
        public void SetReadOnlyLines(List<int> _lines) {
            // Does nothing when no view is assigned.
            if(m_docView != null) {
                m_docView.GetDocument().SetReadOnlyLines(_lines);
            }
        }

        private void AddShortcuts() {
            // Go To Line and Cancel become shortcuts owned by this gadget, each only if its hotkey
            // exists.
            Hotkey hotkeyGoToLine = KeyboardShortcutManager.GetHotkeyByName("Go To Line");
            if(hotkeyGoToLine != null) {
                scGoToLine = new GadgetShortcut(
                        hotkeyGoToLine.Name, TextEditorManager.ShowGotoLineDialog, this);
                KeyboardShortcutManager.RegisterShortcut(scGoToLine);
            }
            Hotkey hotkeyCancelGoToLine = KeyboardShortcutManager.GetHotkeyByName("Cancel");
            if(hotkeyCancelGoToLine != null) {
                scCancelGoToLine = new GadgetShortcut(
                        "Cancel", TextEditorManager.CloseGotoLineDialog, this);
                KeyboardShortcutManager.RegisterShortcut(scCancelGoToLine);
            }
        }

        private void RemoveShortcuts() {
            // Only shortcuts that were actually registered are unregistered.
            if(scGoToLine != null) {
                KeyboardShortcutManager.UnregisterShortcut(scGoToLine);
            }
            if (scCancelGoToLine != null) {
                KeyboardShortcutManager.UnregisterShortcut(scCancelGoToLine);
            }
        }
    }
}
