/*
 * Provides a single-line search box for the toolbox. It is backed by a document and view created
 * by the shared code editor, with syntax checking turned off. Each edit resets the caret blink,
 * requests a redraw and raises OnValueChanged with the new query. Gaining focus starts the caret
 * timer, selects any existing text and routes editor input to this view. Losing focus stops the
 * timer and clears the input source. While unfocused and empty, a localised placeholder is drawn
 * instead; hovering sets the configured mouse cursor.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.IDE;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox
{
    class ToolboxSearchBar : GUIBase, IInputGadget, IDocumentViewer
    {
        private readonly DnDModule m_module;

        private const int NO_CURSOR = -1;

        /// <summary>
        /// the font of the search query
        /// </summary>
        [CSS("search_font", "the font of the search query")]
        public FontTTF Font
        {
            get;
            set;
        }

        /// <summary>
        /// the color of the selection
        /// </summary>
        [CSS("selection_color", "the color of the selection")]
        public Colour SelectionColor
        {
            get;
            set;
        }
        
        /// <summary>
        /// the color of the placeholder override
        /// </summary>
        [CSS("override_color", "the color of the placeholder override")]
        public Colour OverrideColor
        {
            get;
            set;
        }
        
        /// <summary>
        /// the font size
        /// </summary>
        [CSS("font_size", "the font size")]
        public int FontSize
        {
            get;
            set;
        }

        /// <summary>
        /// the frequency at which the caret blinks in milliseconds
        /// </summary>
        [CSS("caret_blink_frequency", "the frequency at which the caret blinks in milliseconds")]
        public int CaretBlinkFrequency
        {
            get;
            set;
        }

        /// <summary>
        /// the caret cursor texture
        /// </summary>
        [CSS("caret", "the caret cursor texture")]
        public string Cursor
        {
            get;
            set;
        }

        private readonly DranoTor m_caretTimer;
        private bool m_showCursor;
        public readonly DocumentView DocView;
        private readonly ToolboxSearchBarStyle m_styleConfig;

        /// <summary>
        /// The setter keeps only letters, digits and spaces; for example "a-b c!" becomes "ab c".
        /// Assigning the current text does nothing, so no document change is made.
        /// </summary>
        public string SearchQuery
        {
            get
            {
                return DocView.GetDocument().GetText();
            }

            set
            {
                if (SearchQuery.Equals(value))
                    return;
                if (!string.IsNullOrEmpty(value))
                {
                    if (Array.Exists(value.ToCharArray(), (char _ch) => _ch != ' ' && char.IsLetterOrDigit(_ch) == false))
                        value = new string(Array.FindAll(value.ToCharArray(), (char _ch) => _ch == ' ' || char.IsLetterOrDigit(_ch)));
                }
                DocView.GetDocument().SetText(value);
            }
        }

        public ToolboxSearchBar(DnDModule _module)
        {
            m_module = _module;

            Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixels);
            Left = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixels);
            Right = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixels);
            Cursor = "IBar";
            CaretBlinkFrequency = 500;

            StyleName = "dnd_toolbox_searchbar";
            // Falls back to the IDE default font if applying the style left Font unset. FontSize
            // is used only when it is positive; otherwise the default size applies.
            if (Font == null)
                Font = FontManager.GetFont(IDE.DefaultFont, FontSize > 0 ? FontSize : IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName, 0, true);

            OnRender += RenderSearchBar;
            OnFocus += FocusChanged;
            OnEnter += OnMouseEnter;
            OnLeave += OnMouseLeave;

            AddChildGadget(new Image { StyleName = "dnd_toolbox_searchbar_icon" });

            // The style object reads Font in its constructor, so it must be created after Font has
            // been resolved above.
            m_styleConfig = new ToolboxSearchBarStyle(this);
            CodeEditor c = TextEditorManager.TheCodeEditor;
            DocView = c.CreateDocumentAndView(string.Empty, new TextBoxEditorSettings(m_styleConfig), this);
            DocView.GetDocument().AllowSyntaxCheck = false;
            DocView.OnCursorMoved += (DocumentView a, CursorMovedArgs b) =>
            {
                RequireRender = true;
            };
            // Each edit restarts the blink cycle with the caret visible, then passes the current
            // query to listeners.
            DocView.GetDocument().OnDocumentChanged += (DocumentView _doc) =>
            {
                m_caretTimer.Reset();
                m_showCursor = true;
                RequireRender = true;
                if (OnValueChanged != null) OnValueChanged.Throw(SearchQuery);
            };
            // The interval is CaretBlinkFrequency as it stands at construction: 500 ms unless the
            // style set another value. Each elapse toggles caret visibility.
            m_caretTimer = new DranoTor(true, CaretBlinkFrequency, null);
            m_caretTimer.OnElapse += () =>
            {
                m_showCursor = !m_showCursor;
                RequireRender = true;
            };

            // Stopping the timer ends the toggling and render requests once the gadget is gone.
            OnDestroyed += (GUIBase a) =>
            {
                m_caretTimer.Stop();
            };
        }

        /// <summary>
        /// m_cursorId holds the cursor added on enter, and NO_CURSOR means none is set.
        /// </summary>
        private void OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != NO_CURSOR)
            {
                m_module.Package.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = NO_CURSOR;
            }
        }

        private int m_cursorId = NO_CURSOR;
        /// <summary>
        /// Clears any earlier cursor, then adds Cursor unless it is empty, storing the id for
        /// removal on leave.
        /// </summary>
        private void OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != NO_CURSOR)
            {
                m_module.Package.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = NO_CURSOR;
            }
            if (m_cursorId != NO_CURSOR || string.IsNullOrEmpty(Cursor))
                return;
            m_cursorId = m_module.Package.WindowManager.AddCursor(Cursor);
        }

        void FocusChanged(bool _focus)
        {
            if (_focus)
            {
                // Selecting all on focus lets the next keystroke replace an existing query.
                if (string.IsNullOrEmpty(SearchQuery) == false)
                    DocView.SelectAll();
                m_showCursor = true;
                RequireRender = true;
                m_caretTimer.Start();
                TextEditorManager.SetInputSource(this, DocView);
            }
            else
            {
                m_showCursor = false;
                RequireRender = true;
                m_caretTimer.Stop();
                TextEditorManager.SetInputSource(null, null);
            }
        }
        
        void RenderSearchBar(TimeSpan _deltatime, rect _contentarea)
        {
            RenderContent(_deltatime, _contentarea);
            // The document text and caret are drawn while focused or non-empty; otherwise the
            // placeholder is drawn in ContentColour.
            if (HasFocus || !string.IsNullOrEmpty(SearchQuery))
                TextRenderer.DrawText(DocView.GetRenderData(0, 1), new point(Left.value, Top.value), 1, m_styleConfig, m_showCursor);
            else
                TextRenderer.DrawText(Language.GetString("GMLVisualModule_Toolbox_SearchText"), Left.value, Top.value, Font, eFontAlign.Left, eFontAlign.Middle, ContentColour);
        }
        public int GetVisibleLineCount()
        {
            return 1;
        }
        public void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine, point lineTopBot = null)
        {
            _cursorX = _gadgetX;
            _cursorLine = 0;
        }

        public void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
        {
            _gadgetX = WindowManager.MouseX;
            _gadgetY = 0;
        }

        public bool IsLengthyInputOperation
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Both string conversions go through SearchQuery, so a value set from a string is filtered
        /// the same way as typed text.
        /// </summary>
        public string ValueToString()
        {
            return SearchQuery;
        }

        public void ValueFromString(string _value)
        {
            SearchQuery = _value;
        }

        public WeakEvent<InputValueChanged> OnValueChanged
        {
            get;
            set;
        }
    }
}
