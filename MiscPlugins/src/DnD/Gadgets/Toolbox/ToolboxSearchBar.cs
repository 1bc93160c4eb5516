/*
 * Provides a single-line toolbox search box whose text lives in a document view created by the
 * shared code editor and is drawn with its text renderer. Each edit raises the document-changed
 * event, which restarts the caret blink, requests a redraw and passes the current query to
 * value-changed listeners. Gaining focus starts the caret timer and routes editor input to this
 * view; losing focus stops the timer and clears the input source. ToolboxSearchBarStyle supplies
 * the font, colours and metrics the renderer asks for, read from the bar's styled properties.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Timers;
using SolbeTec.TextEditor;
using FendaRen;
using FendaRen.Config;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox;

internal class ToolboxSearchBar : GUIBase, IInputGadget, IDocumentViewer {
    private readonly DnDModule m_module;

    /// <summary>
    /// Marker for m_cursorId meaning no mouse cursor is currently registered with the window
    /// manager.
    /// </summary>
    private const int NO_CURSOR = -1;
    private readonly DranoTor m_caretTimer;

    private bool m_showCursor;
    public readonly DocumentView DocView;
    private readonly ToolboxSearchBarStyle m_styleConfig;
    private int m_cursorId = NO_CURSOR;

    [CSS("search_font", "the font of the search query")]
    public FontTTF Font { get; set; }

    [CSS("selection_color", "the color of the selection")]
    public Colour SelectionColor { get; set; }

    [CSS("override_color", "the color of the placeholder override")]
    public Colour OverrideColor { get; set; }

    [CSS("font_size", "the font size")]
    public int FontSize { get; set; }

    [CSS("caret_blink_frequency", "the frequency at which the caret blinks in milliseconds")]
    public int CaretBlinkFrequency { get; set; }

    [CSS("caret", "the caret cursor texture")]
    public string Cursor { get; set; }

    /// <summary>
    /// Reads straight from the document; setting strips every character that is not a letter, digit
    /// or space, so "a-b c!" becomes "ab c", and does nothing when the value equals the current
    /// text.
    /// </summary>
    public string SearchQuery {
        get => DocView.GetDocument().GetText();
        set {
            if (SearchQuery.Equals(value)) {
                return;
            }

            if (!string.IsNullOrEmpty(value)) {
                if (value.Any(_ch => _ch != ' ' && !char.IsLetterOrDigit(_ch))) {
                    value = new string(value.Where(_ch => _ch == ' ' || char.IsLetterOrDigit(_ch)).ToArray());
                }
            }

            DocView.GetDocument().SetText(value);
        }
    }

    #region --IGadget impl--

    private WeakEventStruct<InputValueChanged> m_onValueChanged = new WeakEventStruct<InputValueChanged>();
    public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_onValueChanged;

    #endregion

    #region --Construction--

    public ToolboxSearchBar(DnDModule _module) {
        m_module      = _module;
        Top           = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
        Left          = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel);
        Right         = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel);
        Cursor        = "IBar";
        CaretBlinkFrequency = 500;
        StyleName     = "dnd_toolbox_searchbar";

        // Only fills Font if it is still null, using the IDE default font at FontSize when that is
        // positive, otherwise at the IDE default size.
        Font ??= FontManager.GetFont(IDE.DefaultFont, FontSize > 0? FontSize : IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName);

        OnRender.DoEveryTime(RenderSearchBar);
        OnFocus.DoEveryTime(FocusChanged);

        OnEnter.DoEveryTime(OnMouseEnter);
        OnLeave.DoEveryTime(OnMouseLeave);


        AddChildGadget(new Image { StyleName = "dnd_toolbox_searchbar_icon" });

        m_styleConfig = new ToolboxSearchBarStyle(this);

        CodeEditor editor = TextEditorManager.TheCodeEditor;
        // The view uses this gadget as its viewer and m_styleConfig for text styling; syntax
        // checking is turned off on its document.
        DocView = editor.CreateDocumentAndView(string.Empty, new TextBoxEditorSettings(m_styleConfig), this);
        DocView.GetDocument().AllowSyntaxCheck = false;
        DocView.OnCursorMoved.DoEveryTime((_, _) => RequireRender = true);

        // Each edit restarts the blink timer and shows the caret so it stays solid while typing;
        // listeners are only called when any are attached.
        DocView.GetDocument().OnDocumentChanged.DoEveryTime(doc => {
            m_caretTimer.Reset();
            m_showCursor = true;
            RequireRender = true;

            if (OnValueChanged.HasListeners) {
                OnValueChanged.Throw(SearchQuery);
            }
        });

        // Toggles caret visibility on each elapse of the timer, created with CaretBlinkFrequency
        // as its period, and requests a redraw.
        m_caretTimer = new DranoTor(true, CaretBlinkFrequency, null);
        m_caretTimer.OnElapse.DoEveryTime(() => {
            m_showCursor = !m_showCursor;
            RequireRender = true;
        });

        OnDestroyed.DoEveryTime(_a => m_caretTimer.Stop());
    }

    #endregion

    #region --Rendering--
    private void OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons) {
        if(m_cursorId != NO_CURSOR)
        {
            m_module.Package.WindowManager.RemoveCursor(m_cursorId);
            m_cursorId = NO_CURSOR;
        }
    } 

    /// <summary>
    /// Drops any cursor still registered from an earlier enter before adding the style's cursor, so
    /// repeated enters don't stack cursors; an empty Cursor adds none.
    /// </summary>
    private void OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons) {
        if (m_cursorId != NO_CURSOR) {
            m_module.Package.WindowManager.RemoveCursor(m_cursorId);
            m_cursorId = NO_CURSOR;
        }

        if (m_cursorId != NO_CURSOR || string.IsNullOrEmpty(Cursor)) {
            return;
        }

        m_cursorId = m_module.Package.WindowManager.AddCursor(Cursor);

    }

    /// <summary>
    /// On focus an existing query is fully selected so typing replaces it, and the caret is shown
    /// at once rather than after the first blink.
    /// </summary>
    private void FocusChanged(bool _focus) {
        if (_focus) {
            if (!string.IsNullOrEmpty(SearchQuery)) {
                DocView.SelectAll();
            }

            m_showCursor = true;
            RequireRender = true;
            m_caretTimer.Start();
            TextEditorManager.SetInputSource(this, DocView);
        } else {
            m_showCursor = false;
            RequireRender = true;
            m_caretTimer.Stop();
            TextEditorManager.SetInputSource(null, null);
        }
    }

    private void RenderSearchBar(TimeSpan _deltatime, rect _contentarea) {
        RenderContent(_deltatime, _contentarea);
            
        // draw the search string
        if (HasFocus || !string.IsNullOrEmpty(SearchQuery)) {
            TextRenderer.DrawText(DocView.GetRenderData(0, 1), new point(Left.value, Top.value), 1, m_styleConfig, m_showCursor, eFontAlign.Middle);
        } else {
            TextRenderer.DrawText(Language.GetString("GMLVisualModule_Toolbox_SearchText"), Left.value, Top.value, Font, eFontAlign.Left, eFontAlign.Left, ContentColour);
        }
    }

    #endregion

    #region --IInputGadget IDocumentViewer impl--

    public int GetVisibleLineCount() => 1;

    public void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine, point lineTopBot = null) {
        _cursorX    = _gadgetX;
        _cursorLine = 0;
    }

    public void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY) {
        _gadgetX = SolbeTec.IDE.WindowManager.MouseX;
        _gadgetY = 0;
    }

    public bool IsLengthyInputOperation => true;

    public bool BlockShiftShortcuts => true;

    #endregion

    #region --IGadget impl--

    public string ValueToString() => SearchQuery;

    public void ValueFromString(string _value) => SearchQuery = _value;

    #endregion
}

/// <summary>
/// Answers every colour query from the search bar: text uses OverrideColor and selection uses
/// SelectionColor, while all other highlight and background colours are Colour.NOALPHA_Black.
/// </summary>
internal class ToolboxSearchBarStyle : ITextStyleConfig {
    private readonly ToolboxSearchBar m_searchBar;
    private readonly float m_space;
    private readonly float m_lineHeight;

    private readonly Colour m_background = Colour.NOALPHA_Black;

    /// <summary>
    /// Space width and line height are measured once from the bar's font, so the bar's Font must be
    /// set before this is constructed.
    /// </summary>
    public ToolboxSearchBarStyle(ToolboxSearchBar _searchBar) {
        m_searchBar = _searchBar;
        m_space     = m_searchBar.Font.GetWidth(" ");
        m_lineHeight = m_searchBar.Font.FontHeight;
    }

    public void GetColourAndFont(eColourType _colType, out Colour _colour, out FontTTFforDPI _font) {
        _colour = m_searchBar.OverrideColor;
        _font   = m_searchBar.Font;
    }

    public Colour GetColour(eColourType _colType) => m_searchBar.OverrideColor;
    public FontTTFforDPI GetFont(eColourType _colType) => m_searchBar.Font;
    public float SpaceWidth => m_space;
    public float LineHeight => m_lineHeight;
    public Colour SelectionColour => m_searchBar.SelectionColor;
    public Colour DebuggerLineColour => m_background;
    public Colour BracketSuccessColour => m_background;
    public Colour BracketFailColour => m_background;
    public Colour HighlightColour => m_background;
    public Colour BackgroundColour => m_background;
    public Colour CurrentLineColour => m_background;
    public Colour TabLinesColour => m_background;
    public bool DisableRTL => false;
}
