/*
 * A single-line text input gadget that keeps no text of its own: its text lives in a document and
 * document view created through the shared code editor, and the gadget turns that view's events
 * into its own weak events, draws the view's render data itself, and keeps a horizontal scroll
 * offset so the caret stays visible. An edit starts on focus gain, when the current text is stored
 * in UneditedText as the baseline; Enter, Escape or focus loss then compare against that baseline
 * to raise OnTextUpdated and OnInputComplete. Typing flows from the document's change event
 * through invalid-character filtering to OnTextChanged and an optionally timer-delayed
 * OnDelayedTextChanged. Font properties feed the shared style config, which the editor settings
 * and optional auto-height both read.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using FendaRen;
namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Besides being a gadget, it acts as the document viewer for its own document view, which is
    /// why it supplies the single-line coordinate mapping and visible line count at the end of the
    /// class.
    /// </summary>
    public class TextBox : GUIBase, IGadget, IInspectorInputGadget, IInputGadget, FendaRen.IDocumentViewer
    {
        /// <summary>
        /// Event called whenever the textbox text changes
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnTextChanged => ref m_backing_OnTextChanged;
        /// <summary>
        /// Backing storage for OnTextChanged; the property returns it by ref so that adding or
        /// removing listeners changes this field and not a copy of the struct.
        /// </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnTextChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Event for when text has been completed writing into a text box (i.e., user hits Enter key or focus changes)
        /// </summary>
        public WeakEventStruct<InputValueChanged> OnInputComplete = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// This is only called on KeyDown events, when focus is lost after text has changed or when the the value is been changed programatically
        /// </summary>
        public WeakEventStruct<InputValueChanged> OnTextUpdated = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Event for the time delayed time changed gadget
        /// </summary>
        public WeakEventStruct<InputValueChanged> OnDelayedTextChanged = new WeakEventStruct<InputValueChanged>();

        /// <summary>
        /// Event for when the cursor moves
        /// </summary>
        public WeakEventStruct<CursorMovedCallback> OnCursorMoved = new WeakEventStruct<CursorMovedCallback>();

        /// <summary>
        /// Event for when code completion is applied
        /// </summary>
        public WeakEventStruct<Action> OnCodeCompletionApplied = new WeakEventStruct<Action>();

        /// <summary>
        /// Event for when invalid characters have been removed from the text
        /// </summary>
        public WeakEventStruct<Action> OnInvalidCharsDetected = new WeakEventStruct<Action>();
        /// <summary>
        /// The current configuration of this text box, including font settings;
        /// </summary>
        protected TextBoxStyleConfig m_styleConfig = new TextBoxStyleConfig();


        /// <summary>
        /// The initial string in the text box
        /// </summary>
        [CSS("text", "The initial string in the text box", eCSSMode.Style)]
        public virtual string Text
        {
            // Reads through the document, so the value is empty when the view or its document is
            // missing.
            get
            {
                return m_docView?.GetDocument()?.GetText() ?? string.Empty;
            }
            set
            {
                // Equal values are skipped, so assigning the current text causes no document
                // change and no change events.
                if (!Text.Equals(value))
                {
                    Document doc = m_docView.GetDocument();
                    if (doc is null)
                    {
                        Log.WriteLine(eLog.Critical, "TextBox.Text document null");
                        return;
                    }

                    doc.SetText(value);
                }
            }
        }

        /// <summary>
        /// Each character in this string is removed from the text after every document change; null
        /// turns the filtering off.
        /// </summary>
        [CSS("invalid_chars", "Any characters that are considered invalid for input in this text box", eCSSMode.Style)]
        public string InvalidChars
        {
            get
            {
                return m_invalidChars;
            }
            set
            {
                m_invalidChars = value;
            }
        }
        string m_invalidChars = null;

        /// <summary>
        /// The initial localise string in the text box
        /// </summary>
        [CSS("localise_text", "The initial localised string in the text box", eCSSMode.Style)]
        public string LocaliseText
        {
            get
            {
                return m_localiseText;
            }
            // The key is stored and the text is looked up once here; unlike DefaultLocalisation,
            // no language-change subscription is made, so a later language switch leaves the text
            // as it is.
            set
            {
                m_localiseText = value;
                Text = Language.GetString(m_localiseText);
            }
        }
        string m_localiseText;

        /// <summary>
        /// The string to render when the textbox is empty
        /// </summary>
        [CSS("default_caption", "The string to render when the textbox is empty and unfocused", eCSSMode.Style)]
        public string DefaultText
        {
            get
            {
                return m_default;
            }
            set
            {
                // While a localisation key is set, the localised caption owns m_default and plain
                // assignments are ignored.
                if (!string.IsNullOrEmpty(m_defaultLocalisation))
                    return;

                m_default = value;
            }
        }
        string m_default;

        /// <summary>
        /// The localised string to render when the textbox is empty and unfocused
        /// </summary>
        [CSS("localise_default_caption", "The localised string to render when the textbox is empty and unfocused", eCSSMode.Style)]
        public string DefaultLocalisation
        {
            get
            {
                return m_defaultLocalisation;
            }
            set
            {
                // The language-update subscription is added or removed only when the key moves
                // between empty and non-empty, so setting a new non-empty key over an old one does
                // not subscribe twice.
                bool oldHasDefStr = !String.IsNullOrEmpty(m_defaultLocalisation);
                bool newHasDefStr = !String.IsNullOrEmpty(value);
                // Check to see if we have to subscribe/unsubscribe
                if (oldHasDefStr != newHasDefStr)
                {
                    if (oldHasDefStr)
                        Language.OnLanguageUpdated.Remove(UpdateLocalisation);
                    else if (newHasDefStr)
                        Language.OnLanguageUpdated.DoEveryTime(UpdateLocalisation);
                }
                // Also check to see if we have a localisation to start with
                if (!(oldHasDefStr || newHasDefStr))
                {
                    // They're both null or empty, so don't update the string
                }   // If we don't have a new one, clear our default string (we then have to clear it)
                else if (!newHasDefStr)
                {
                    // Clearing the key also clears the caption it had produced, so no stale
                    // localised text stays behind.
                    m_default = "";
                }
                // Otherwise, update it
                else
                {
                    // For example, setting the key while a language is loaded stores the looked-up
                    // string at once; UpdateLocalisation refreshes it when the language changes.
                    m_default = Language.GetString(value);
                }
                m_defaultLocalisation = value;
            }
        }
        string m_defaultLocalisation;

        /// <summary>
        /// The colour of the string when the textbox is empty and unfocused
        /// </summary>
        [CSS("default_colour", "The  colour of the string to render when the textbox is empty and unfocused", eCSSMode.Style)]
        public Colour DefaultTextColour { get; set; }

        /// <summary>
        /// Exposed Del for renderers to access
        /// </summary>
        public TextBoxStyleConfig StyleConfig
        {
            get { return m_styleConfig; }
        }

        /// <summary>
        /// The color of the text
        /// </summary>
        [CSS("text_colour", "Colour of the text", eCSSMode.Style)]
        public Colour TextColour
        {
            get { return m_styleConfig.TextColour; }
            set
            {
                m_styleConfig.TextColour = value;
                RequireRender = true;
            }
        }

        /// <summary>
        /// Hoffset to help adjust the position of the text.
        /// </summary>
        [CSS("text_hoffset", "Horizontal text offset", eCSSMode.Style)]
        public GUIMeasurement TextHorizontalOffset { get; set; } = null;

        /// <summary>
        /// Amount of extra clip to place at the end of the text.
        /// </summary>
        [CSS("text_hclip", "Horizontal clip offset", eCSSMode.Style)]
        public GUIMeasurement TextClipOffset { get; set; } = null;

        public FaceOpDescriptor FaceDescriptor
        {
            get
            {
                return m_faceDescriptor;
            }
            set
            {
                // Like the other font setters, this applies the font at once unless
                // BeginUpdateFont has started a bulk update, in which case the new value waits for
                // EndUpdateFont.
                m_faceDescriptor = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }
        private FaceOpDescriptor m_faceDescriptor = null;

        /// <summary>
        /// Anti-alias switch
        /// </summary>
        [CSS("aa", "Anti-alias on/off", eCSSMode.Style)]
        public bool FontAntiAlias
        {
            get
            {
                return m_fontAntiAlias;
            }
            set
            {
                m_fontAntiAlias = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }

        /// <summary>
        /// Set/Get the name of the font
        /// </summary>
        [CSS("font_name", "font family name", eCSSMode.Style)]
        public string FontName
        {
            get
            {
                return m_fontName;
            }
            set
            {
                m_fontName = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }

        /// <summary>
        /// Set/Get the style name of the font
        /// </summary>
        [CSS("font_stylename", "font family name", eCSSMode.Style)]
        public string FontStyleName
        {
            get
            {
                return m_fontStyleName;
            }
            set
            {
                m_fontStyleName = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }

        /// <summary>
        /// Set/Get the bold aspect of the font
        /// </summary>
        [CSS("font_bold", "font bold", eCSSMode.Style)]
        public bool FontBold
        {
            get
            {
                return m_fontBold;
            }
            set
            {
                m_fontBold = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }

        /// <summary>
        /// Set/Get the italic aspect of the font
        /// </summary>
        [CSS("font_italic", "font italic", eCSSMode.Style)]
        public bool FontItalic
        {
            get
            {
                return m_fontItalic;
            }
            set
            {
                m_fontItalic = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }

        /// <summary>
        /// Set/Get the font size
        /// </summary>
        [CSS("font_size", "font size", eCSSMode.Style)]
        public float FontSize
        {
            get
            {
                return m_fontSize;
            }
            set
            {
                m_fontSize = value;
                if (m_bulkFontUpdate)
                {
                    return;
                }
                EndUpdateFont();
            }
        }

        /// <summary>
        /// When changing the font, also set the height of the gadget to the height of the font
        /// </summary>
        [CSS("auto_height", " automatically set the gadget height from the font ", eCSSMode.Style)]
        public bool AutoHeight
        {
            get
            {
                return m_autoHeight;
            }

            // The font-changed subscription is added only on a false-to-true change and removed
            // only on true-to-false, so repeated assignments do not stack handlers; turning it on
            // also sizes the gadget to the current font straight away.
            set
            {
                if (value != m_autoHeight)
                {
                    if (value)
                    {
                        m_styleConfig.OnFontChanged.DoEveryTime(TextBox_OnFontChanged);
                        TextBox_UpdateAutoHeight(m_styleConfig.DpiFont);
                    }
                    else
                    {
                        m_styleConfig.OnFontChanged.Remove(TextBox_OnFontChanged);
                    }
                }
                m_autoHeight = value;
            }
        }

        /// <summary>
        /// Colour of text selections
        /// </summary>
        [CSS("selection_colour", "Colour of selection highlight", eCSSMode.Style)]
        public Colour SelectionColour
        {
            get
            {
                return m_styleConfig.SelectionColour;
            }
            set
            {
                m_styleConfig.SelectionColour = value;
            }
        }

        /// <summary>
        /// Use if wanting to display the text as stars - e.g. for passwords
        /// </summary>
        [CSS("obscure_text", "Use if wanting to display the text as stars - e.g. for passwords", eCSSMode.Style)]
        public bool ObscureText
        {
            get
            {
                return m_obscureText;
            }
            set
            {
                // The flag is kept here as well as on the view because CommonInit copies it onto
                // the view when the view is created.
                m_obscureText = value;
                if (m_docView != null)
                {
                    m_docView.Secret = value;
                }
            }
        }

        /// <summary>
        /// Use if you wish to stop the escape key from cancelling the current edit
        /// </summary>
        [CSS("block_escape_cancel", "Use if you wish to stop the escape key from cancelling the current edit", eCSSMode.Style)]
        public bool BlockEscapeCancel
        {
            get
            {
                // With code completion on, Escape is always treated as blocked so that it can
                // close the completion list instead of cancelling the edit.
                if (m_settings.Options.EnableCodeCompletion)
                {
                    return true;
                }
                return m_blockEscapeCancel;
            }
            set
            {
                m_blockEscapeCancel = value;
            }
        }

        /// <summary>
        /// Clear text on escape key (instead of cancelling current edit)
        /// </summary>
        [CSS("escape_clear_text", "Clear text on escape key (instead of cancelling current edit)", eCSSMode.Style)]
        public bool EscapeClearText { get; set; } = false;

        /// <summary>
        /// Use if wanting to display the text as stars - e.g. for passwords
        /// </summary>
        [CSS("obscured_character", "Use if wanting to display the text as stars - e.g. for passwords", eCSSMode.Style)]
        public char ObscuredChar
        {
            get
            {
                return m_obscuredChar;
            }
            set
            {
                m_obscuredChar = value;

                if (m_docView != null)
                {
                    m_docView.ObsuredChar = value;
                }
            }
        }

        /// <summary>
        /// Use if wanting a read only text box
        /// </summary>
        [CSS("read_only", "read only text box", eCSSMode.Style)]
        public virtual bool ReadOnly
        {
            // The flag lives only on the document view; without a view the box reports false and
            // assignments are dropped.
            get
            {
                return m_docView != null && m_docView.ReadOnly;
            }
            set
            {
                if (m_docView != null)
                {
                    m_docView.ReadOnly = value;
                }
            }
        }

        /// <summary>
        /// How long to wait before triggering the delayed change event
        /// 0 means no delay
        /// </summary>
        [CSS("delay_change_time", "the time to wait before triggering the delayed change event", eCSSMode.Style)]
        public float DelayTime { get; set; }

        /// <summary>
        /// Cursor
        /// </summary>
        [CSS("cursor_image", "The cursor to use when the mouse is hovering over the gadget", eCSSMode.Style)]
        public string CursorImageName { get; set; } = "IBar";

        /// <summary>
        /// Enables selecting all text when gadget obtains focus via keyboard input (ie tab)
        /// </summary>
        [CSS("select_on_flow_focus", "select all on receiving focus via keyboard input (ie. tab)", eCSSMode.Style)]
        public bool SelectOnFlowFocus
        {
            get
            {
                return m_bSelectOnFlowFocus;
            }
            set
            {
                m_bSelectOnFlowFocus = value;
            }
        }

        [CSS("always_select_on_focus", "select all on receiving focus via any method", eCSSMode.Style)]
        public bool AlwaysSelectOnFocus
        {
            get
            {
                return m_bAlwaysSelectOnFocus;
            }
            set
            {
                m_bAlwaysSelectOnFocus = value;
            }
        }

        [CSS("disable_rtl", "disable right-to-left text ordering", eCSSMode.Style)]
        public bool DisableRTL
        {
            get
            {
                return m_styleConfig.DisableRTL;
            }
            set
            {
                m_styleConfig.DisableRTL = value;
            }
        }

        [CSS("disable_input", "disable text input", eCSSMode.Style)]
        public bool DisableInput
        {
            get
            {
                return m_bDisableInput;
            }
            // The base class holds the colour actually drawn, while the enabled colour is kept in
            // m_inputEnabledColour so it can be restored when input is enabled again.
            set
            {
                m_bDisableInput = value;
                base.ContentColour = (m_bDisableInput ? m_styleConfig.InputDisabledColour : m_inputEnabledColour);
            }
        }
        bool m_bDisableInput = false;

        [CSS("colour", "The colour to fill the content area with", eCSSMode.Style)]
        [SolbeTec.Inspector.InspectableIgnore]
        public override Colour ContentColour
        {
            // Returns the stored enabled colour, not the colour being drawn, so reading and
            // writing it back while input is disabled keeps the disabled look.
            get
            {
                return m_inputEnabledColour;
            }
            set
            {
                m_inputEnabledColour = value;
                base.ContentColour = (m_bDisableInput ? m_styleConfig.InputDisabledColour : m_inputEnabledColour);
            }
        }
        private Colour m_inputEnabledColour;

        /// <summary>
        /// Used to help request the position of the caret without help
        /// </summary>
        public ipoint CaretPos
        {
            // X is the caret column and Y its line; with no view this is (0, 0).
            get
            {
                if (m_docView is null)
                {
                    return new ipoint(0, 0);
                }
                else
                {
                    return new ipoint(m_docView.CursorPos.Column, m_docView.CursorPos.Line);
                }
            }
        }

        /// <summary>
        /// If set to true, text offset will be disabled. Used this to prevent all text scrolling.
        /// </summary>
        [CSS("text_offset_disabled", "If set to true, text offset will be disabled. Used this to prevent all text scrolling.", eCSSMode.Style)]
        public bool TextOffsetDisabled { get; set; } = false;

        //#####################
        // Private Attributes
        //#####################

        //The text before the current edit began
        public string UneditedText { get; set; }

        /// <summary>
        /// Set by BeginUpdateFont so the font setters only store their values; EndUpdateFont clears
        /// it and builds the font once.
        /// </summary>
        private bool m_bulkFontUpdate = false;
        private bool m_bSelectOnFlowFocus = true;
        //Doc & Doc View
        public DocumentView m_docView { get; protected set; }

        /// <summary>
        /// Whether the Enter key is consumed when input completes
        /// </summary>
        public bool ConsumeEnter { get; set; } = true;

        [CSS("default_context_menu", "", eCSSMode.Style)]
        public bool EnableDefaultContextMenu { get; set; } = true;

        public CodeCompletionWindow CodeCompletionWin { get { return m_codeCompletion; } }
        private CodeCompletionWindow m_codeCompletion;

        private bool m_blockEscapeCancel = false;
        private bool m_bAlwaysSelectOnFocus = false;
        protected DranoTor m_delayTimer = null;

        private SystemWeakEventRegistration<ProcessEvent> m_registration_TextBox_ProcessEvent;
        private SystemWeakEventRegistration<PostInputEvent> m_registration_ProcessCodeCompletion;

        //Render Params
        protected float m_cursorTimer;
        /// <summary>
        /// Half of the blink cycle: the caret is drawn while m_cursorTimer is below this and hidden
        /// for the next 500 ms, giving a 1000 ms cycle.
        /// </summary>
        protected float m_blinkTimeMS = 500;
        protected bool m_focused = false;
        private bool m_autoHeight = false;
        private bool m_obscureText = false;
        private char m_obscuredChar = '*';
        /// <summary>
        /// Id of the mouse cursor pushed on hover, or -1 when none is pushed; this guards against
        /// pushing or removing it twice.
        /// </summary>
        protected int m_cursorID = -1;
        /// <summary>
        /// How far, in pixels, the text is shifted left so the caret stays inside the text area; it
        /// is kept in range by TextBox_OnCursorMoved and TextBox_LayoutUpdated.
        /// </summary>
        protected float m_scrollOffset = 0.0f;
        /// <summary>
        /// Width of the text as last drawn, used as the upper end when clamping m_scrollOffset.
        /// </summary>
        protected float m_renderWidth = 0.0f;

        /// <summary>
        /// True only while KeyDownEvent raises OnInputComplete, so that a focus loss caused by a
        /// listener does not raise it a second time.
        /// </summary>
        protected bool m_throwingInputComplete = false;

        protected string m_fontName = IDE.DefaultFont;
        protected string m_fontStyleName = IDE.DefaultFontStyleName;
        protected bool m_fontAntiAlias = true;
        protected float m_fontSize = 9;
        protected bool m_fontBold;
        protected bool m_fontItalic;

        public TextBox() : base("textBox")
        {
            CommonInit();
        }
        public TextBox(string style_name) : base("textBox")
        {
            CommonInit(style_name);
        }

        /// <summary>
        /// The region only sets the layout measurements; it has to be applied before CommonInit,
        /// which sets the style name last.
        /// </summary>
        public TextBox(string _text, SolbeTec.Core.Utils.rect _region, string _type) : base(_type)
        {
            if (_region != null)
            {
                Left = new GUIMeasurement(_region.x);
                Top = new GUIMeasurement(_region.y);
                Width = new GUIMeasurement(_region.w);
                Height = new GUIMeasurement(_region.h);
            }

            CommonInit();

            // The text can only be assigned after CommonInit, because the Text setter writes
            // through the document view created there.
            Text = _text;

        }

        /// <summary>
        /// Teardown order matters: event registrations and the delay timer are released first so no
        /// callback runs on a half-destroyed box, then the document and view are destroyed, and
        /// code completion is removed with the destroying flag so it is torn down even while the
        /// mouse is over its window.
        /// </summary>
        public override void Destroy()
        {
            m_registration_TextBox_ProcessEvent?.Remove();
            m_registration_ProcessCodeCompletion?.Remove();
            if (m_delayTimer != null)
            {
                m_delayTimer.Stop();
                m_delayTimer = null;
            }

            OnInputComplete.ClearListeners();
            OnDelayedTextChanged.ClearListeners();
            OnCursorMoved.ClearListeners();
            OnCodeCompletionApplied.ClearListeners();
            m_docView.GetDocument().Destroy();
            m_docView.Destroy();
            RemoveMouseCursor();
            EnableCodeCompletion(false, "", null, null, true);
            // the view is let go after the base's teardown, whose focus change still reaches it
            base.Destroy();
            m_docView = null;
        }


        /// <summary>
        /// The style config must have a font before the editor settings are built from it, and the
        /// document view must exist before its events are hooked and before the obscuring options
        /// are copied onto it.
        /// </summary>
        protected virtual void CommonInit(string style = "text_box")
        {
            AcceptsFlow = true;
            ObscuredChar = '*';
            DefaultTextColour = new Colour("0xff888888");
            m_styleConfig.SetFont(m_fontName, m_fontSize, m_fontAntiAlias, eFontStyleFlags.None, m_fontStyleName);

            m_settings = new TextBoxEditorSettings(m_styleConfig);

            CodeEditor codeEditor = TextEditorManager.TheCodeEditor;
            m_docView = codeEditor.CreateDocumentAndView("", m_settings, this);
            m_docView.GetDocument().AllowSyntaxCheck = false;
            m_docView.ObsuredChar = ObscuredChar;
            m_docView.Secret = ObscureText;

            m_docView.OnCursorMoved.DoEveryTime(TextBox_OnCursorMoved);
            m_docView.GetDocument().OnDocumentChanged.DoEveryTime(TextBox_OnDocumentChanged);
            m_docView.OnSelectionChanged.DoEveryTime((DocumentView s) => { RequireRender = true; });

            Document document = m_docView.GetDocument();
            // Code-completion finalisation is handed to the next post-input pass, so
            // OnCodeCompletionApplied is raised after the current input handling is done rather
            // than in the middle of it.
            document.OnCodeCompFinalised += () =>
            {
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    OnCodeCompletionApplied.Throw();
                });
            };
            
            OnRender.DoEveryTime(RenderContent);
            OnFocus.DoEveryTime(FocusChangeEvent);
            OnKeyDown.DoEveryTime(KeyDownEvent);
            OnClientRender.DoEveryTime(TextBox_ClientRenderEvent);
            OnEnter.DoEveryTime(TextBox_MouseEnterEvent);
            OnLeave.DoEveryTime(TextBox_MouseLeaveEvent);
            // The default context menu is only hooked when no menu is attached at construction
            // time; a menu assigned later is left alone by the mouse-up handler.
            if (ContextMenu == null)
            {
                OnMouseUp.DoEveryTime(TextBox_OpenDefaultContextMenu);
            }
            OnLayoutUpdate.DoEveryTime(TextBox_LayoutUpdated);
            // The style name is assigned last, after every handler is in place.
            StyleName = style;
        }

        /// <summary>
        /// Call before setting several font properties, then call EndUpdateFont once so the font is
        /// rebuilt a single time.
        /// </summary>
        public void BeginUpdateFont()
        {
            m_bulkFontUpdate = true;
        }

        /// <summary>
        /// Builds the style flags from the bold and italic fields, applies the whole font
        /// description to the shared style config, and tells the document that preferences changed
        /// so its layout follows the new font.
        /// </summary>
        public void EndUpdateFont()
        {
            m_bulkFontUpdate = false;

            eFontStyleFlags style = eFontStyleFlags.None;
            if (m_fontBold)
            {
                style |= eFontStyleFlags.Bold;
            }

            if (m_fontItalic)
            {
                style |= eFontStyleFlags.Italic;
            }

            m_styleConfig.SetFont(m_fontName, m_fontSize, m_fontAntiAlias, style, m_fontStyleName, m_faceDescriptor);
            RequireRender = true;

            m_docView?.GetDocument().PreferencesChanged();
        }

        protected TextBoxEditorSettings m_settings;

        /// <summary>
        /// Enabling does nothing if a completion window already exists, and disabling only happens
        /// while one exists and the mouse is not over it, unless the call comes from Destroy; this
        /// stops a click inside the list from closing it.
        /// </summary>
        public void EnableCodeCompletion(bool _enable, string _language, FendaRen.ICodeCompletionProvider _ccprovider = null, string _style = null, bool _destroying = false)
        {
            if (_enable && m_codeCompletion == null)
            {
                m_codeCompletion = new CodeCompletionWindow(this);

                m_settings.Options.EnableCodeCompletion = true;
                // With an explicit provider the document uses that provider and the optional style
                // is applied to the window; without one the view is switched to the named language
                // and falls back to simple intellisense.
                if (_ccprovider != null)
                {
                    m_docView.GetDocument().CodeCompProvider = _ccprovider;
                    if (_style != null)
                    {
                        SolbeTec.GUI.Styles.StyleManager.Set(m_codeCompletion, _style);
                    }
                }
                else
                {
                    m_docView.SetCodeLanguage(_language);

                    // Make sure the document uses simple intellisense for code completion, not codeintel.
                    m_docView.GetDocument().UseSimpleIntellisense = true;
                }

                m_codeCompletion.SetDocumentView(m_docView, TextEditorManager.DefaultEditorSettings.StyleConfig);

                // The completion window is updated after each input pass through
                // ProcessCodeCompletion until completion is disabled again.
                m_registration_ProcessCodeCompletion = WindowManager.OnPostInput.DoEveryTime(ProcessCodeCompletion);
            }
            else if (!_enable && m_codeCompletion != null && (!m_codeCompletion.IsMouseOver() || _destroying))
            {
                // The post-input registration is removed before the window is destroyed, so
                // ProcessCodeCompletion cannot run against a null window.
                m_registration_ProcessCodeCompletion?.Remove();
                m_settings.Options.EnableCodeCompletion = false;

                m_codeCompletion.Destroy();
                m_codeCompletion = null;
            }
        }

        /// <summary>
        /// Passes the view's current render data and the content height to the completion window,
        /// with zero scroll and an empty clip because the box shows a single unscrolled line
        /// vertically.
        /// </summary>
        private void ProcessCodeCompletion()
        {
            DocumentView docView = m_docView;
            RenderData renderData = docView.GetRenderData();
            m_codeCompletion.UpdateCodeCompletion(renderData, RelativeContentRect.h, 0.0f, new rect(), 0, 1);
        }

        /// <summary>
        /// Called on language changes while a default localisation key is set, so the empty-box
        /// caption follows the current language.
        /// </summary>
        private void UpdateLocalisation()
        {
            if (!String.IsNullOrEmpty(m_defaultLocalisation))
            {
                m_default = Language.GetString(m_defaultLocalisation);
            }
        }

        #region CaretMethods

        /// <summary>
        /// Moves Text Caret to end - NOTE: Not guaranteed to result in visible selection on screen!
        /// </summary>
        public void SetTextCursorToEnd()
        {
            if (m_docView == null) return;
            m_docView.SetCursorToEnd();
        }

        /// <summary>
        /// Move Text Caret back by - NOTE: Not guaranteed to result in visible selection on screen!
        /// </summary>
        public void SetTextCursorBack()
        {
            if (m_docView == null) return;
            // Moves one column left and clamps at 0, so the caret never goes before the start of
            // the line.
            m_docView.SetCursorToPosition(Math.Max(0, m_docView.CursorPos.Column - 1), m_docView.CursorPos.Line);
        }

        /// <summary>
        /// Moves Text Caret to beginning - NOTE: Not guaranteed to result in visible selection on screen!
        /// </summary>
        public void SetTextCursorToBeginning()
        {
            if (m_docView == null) return;
            m_docView.SetCursorToPosition(0, 0);
        }

        #endregion CaretMethods

        /// <summary>
        /// Selection also needs a redraw, since the highlight is drawn by this gadget.
        /// </summary>
        public void SelectAll()
        {
            if (m_docView is null)
            {
                return;
            }

            m_docView.SelectAll();
            RequireRender = true;
        }


        public string GetSelectedText()
        {
            if (m_docView != null)
            {
                return m_docView.GetSelectedText();
            }

            return string.Empty;
        }

        //====================
        // Mouse In/Out Calls
        //====================
        protected void SetMouseCursor()
        {
            // Pushes the hover cursor only when none is already pushed and a cursor name is
            // configured.
            if (m_cursorID == -1 && !String.IsNullOrEmpty(CursorImageName))
            {
                m_cursorID = IDE.WindowManager.PushCursor(CursorImageName);
            }
        }

        /// <summary>
        /// Removes every character listed in InvalidChars from the given text and writes the result
        /// back. For example, with InvalidChars "/:" the text "a/b:c" becomes "abc", the caret
        /// moves back one column and OnInvalidCharsDetected is raised. When nothing is removed the
        /// write-back matches the current text, so the Text setter ignores it.
        /// </summary>
        public void FilterTextForInvalidChars(string _value)
        {
            string invalid = _value;
            bool changed = false;

            if (InvalidChars != null)
            {
                foreach (char badChar in InvalidChars)
                {
                    if (invalid.Contains(badChar.ToString()))
                    {
                        invalid = invalid.Replace(badChar.ToString(), "");
                        changed = true;
                    }
                }

                // Assigning Text here changes the document again when characters were removed; the
                // next pass finds nothing to remove and the equality check in the setter ends the
                // chain.
                Text = invalid;
                if (changed)
                {
                    // Moving the caret back one column places it where the removed character was
                    // typed, in the common case of a single bad character.
                    SetTextCursorBack();
                    OnInvalidCharsDetected.Throw();
                }
            }
        }

        protected void RemoveMouseCursor()
        {
            if (m_cursorID != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
            }
        }

        protected void TextBox_MouseEnterEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_bDisableInput)
                return;

            SetMouseCursor();
        }

        protected void TextBox_MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_bDisableInput)
                return;

            RemoveMouseCursor();
        }

        protected void TextBox_OpenDefaultContextMenu(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The menu opens only when the reported buttons no longer include Right while the
            // system flags still record a right-button press.
            if (!_buttons.HasFlag(eMouseButtons.Right) && (SysFlags & eSystemFlags.Mouse_Right) != 0)
            {
                // An attached menu or a disabled default menu means this gadget does not build
                // one.
                if (ContextMenu != null || !EnableDefaultContextMenu)
                    return;

                // The menu is built on demand from the code editor's entries for this document
                // view.
                ContextMenu = new ContextMenu();
                ContextMenu contextMenu = ContextMenu;
                List<ContextMenuItem> menuEntries = TextEditorManager.TheCodeEditor.GetContextMenu(m_docView).MenuEntries;
                foreach (ContextMenuItem item in menuEntries)
                {
                    TextEditorManager.AddContextMenuEntry(contextMenu, item);
                }
                ContextMenu.AttachToGadget(this, true);
                ContextMenu.ActivateMenuAtMousePos(this);

                ContextMenu.OnActiveStateChange.DoEveryTime(OnActiveStateChange);
                void OnActiveStateChange(bool _active)
                {
                    // When the menu becomes inactive it is destroyed and cleared, so the next
                    // right click builds a new one and FocusChangeEvent no longer waits on it.
                    if (_active || Destroyed || ContextMenu == null || ContextMenu.Destroyed)
                        return;

                    ContextMenu.Destroy();
                    ContextMenu = null;
                }

            }
        }

        /// <summary>
        /// After a layout change the scroll offset is clamped so that no empty space opens up past
        /// the end of the text.
        /// </summary>
        internal void TextBox_LayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_updated)
            {
                float width = GetTextAreaWidth();

                // For example, text 300 px wide in a 200 px area allows an offset of at most 100;
                // if the text fits, the limit is 0.
                float max_scroll_offset = Math.Max(0.0f, m_renderWidth - width);

                m_scrollOffset = Math.Min(m_scrollOffset, max_scroll_offset);
            }
        }

        /// <summary>
        /// Returns whether the key is consumed; while input is disabled it does nothing and returns
        /// false.
        /// </summary>
        protected virtual bool KeyDownEvent(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            if (m_bDisableInput)
                return false;

            // While the completion list is active, Enter and the accept hotkey belong to it, so
            // they are not treated as completing the edit.
            bool ccActive = ((CodeCompletionWin?.Active) ?? false);

            // The accept hotkey accepts the parent window; for a dock item the accept goes to its
            // source window.
            if (Hotkey.IsPressed("Focus Accept") && !ccActive)
            {
                Window window = GetParentWindow();
                if (window is DockItem)
                    window = (window as DockItem).SourceWindow;
                if (window != null)
                    window.Accept();
            }

            // The box may have been destroyed by the accept above, so it returns before touching
            // the text.
            if (Destroyed)
            {
                return false;
            }

            bool throwInputComplete = false;
            bool eatKey = false;

            if (_key == Key.Enter || _key == Key.NumPadEnter)
            {
                if (!ccActive)
                {
                    // When the text differs from the baseline, the baseline is advanced and
                    // OnTextUpdated is raised, so later focus loss does not report the same change
                    // again.
                    if (UneditedText != Text)
                    {
                        UneditedText = Text;
                        if (OnTextUpdated.HasListeners)
                        {
                            OnTextUpdated.Throw(Text);
                        }
                        UneditedText = Text;
                    }
                    // Enter completes input whether or not the text changed, but it is only
                    // consumed when ConsumeEnter is set.
                    throwInputComplete = true;
                    eatKey = ConsumeEnter;
                }
            }
            else if (!BlockEscapeCancel && _key == Key.Escape)
            {
                // In clear mode Escape empties the box and puts the caret at the end; it consumes
                // the key only if there was text to clear.
                if (EscapeClearText)
                {
                    // Escape Clear wouldn't do anything for the GML Editor's basic usage - not text here to clear
                    if (!String.IsNullOrEmpty(Text))
                    {
                        // Cancel this, otherwise we'll retain our highlight afterwards
                        m_docView?.CancelSelection();

                        Text = String.Empty;
                        SetTextCursorToEnd();
                        eatKey = true;
                    }
                }
                else
                {
                    // We saw this on GML editor too, re-apply last changed text
                    if (Text != UneditedText)
                    {
                        // Otherwise Escape restores the text from when the edit began and consumes
                        // the key only if that actually changed something.
                        Text = UneditedText;
                        SetTextCursorToEnd();
                        eatKey = true;
                    }
                }
                // Escape completes input in both modes, even when it left the text unchanged.
                throwInputComplete = true;
            }

            if (throwInputComplete)
            {
                // The flag is held while listeners run, so TextBoxLostFocus skips its own
                // OnInputComplete if a listener moves focus away.
                m_throwingInputComplete = true;
                if (OnInputComplete.HasListeners
                )
                {
                    OnInputComplete.Throw(Text);
                }
                m_throwingInputComplete = false;
            }

            return eatKey;
        }

        /// <summary>
        /// Runs after each document change: filters the text, raises OnTextChanged, handles the
        /// delayed event, then asks for a redraw and a new layout.
        /// </summary>
        protected void TextBox_OnDocumentChanged(DocumentView _view)
        {
            // Filtering comes first, so listeners below see the text with invalid characters
            // already removed.
            FilterTextForInvalidChars(Text);

            if (OnTextChanged.HasListeners)
            {
                OnTextChanged.Throw(Text);
            }

            if (OnDelayedTextChanged.HasListeners)
            {
                // With a positive DelayTime each change restarts the timer, so the delayed event
                // only fires once the changes pause for that long; typing five characters in quick
                // succession gives one delayed event.
                if (DelayTime > 0.0f)
                {
                    if (m_delayTimer != null)
                    {
                        m_delayTimer.Reset();
                    }
                    else
                    {
                        m_delayTimer = new DranoTor(false, DelayTime, TextBox_ThrowDelayedChange);
                        m_delayTimer.Start();
                    }
                }
                else
                {
                    // With no delay the delayed event fires straight away, right after
                    // OnTextChanged.
                    TextBox_ThrowDelayedChange();
                }
            }

            RequireRender = true;

            // The layout is dirtied because the text width may have changed, which feeds the
            // scroll clamp in TextBox_LayoutUpdated.
            DirtyLayout();
        }

        /// <summary>
        /// The timer is stopped and dropped before the event is raised, so the next change starts a
        /// new timer.
        /// </summary>
        protected void TextBox_ThrowDelayedChange()
        {
            if (m_delayTimer != null)
            {
                m_delayTimer.Stop();
                m_delayTimer = null;
            }

            if (OnDelayedTextChanged.HasListeners)
            {
                OnDelayedTextChanged.Throw(Text);
            }
        }

        protected void TextBox_OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
        {
            if (m_bDisableInput)
                return;

            RequireRender = true;
            // Resetting the blink timer shows the caret at once after it moves.
            m_cursorTimer = 0.0f;

            if (OnCursorMoved.HasListeners)
            {
                OnCursorMoved.Throw(_doc, _args);
            }

            // Sync the scroll offset with the cursor movement
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                // The check waits for the post-layout pass so it uses the text area width from the
                // new layout.
                float width = GetTextAreaWidth();

                // Worked example with a 200 px area and offset 100: a caret at 50 is left of view,
                // so the offset becomes max(0, 50 - 50) = 0. With the caret at 320 and 400 px of
                // text, it is past 100 + 200, so the target is min(400, 320 + 50) = 370 and the
                // offset 170, putting the caret at 150 within the area.
                if ((float)_args.DisplayX < m_scrollOffset)
                {
                    m_scrollOffset = Math.Max(0, _args.DisplayX - width * 0.25f);
                }
                else if ((float)_args.DisplayX >= m_scrollOffset + width)
                {
                    // The upper bound also allows the caret position itself, so a caret just past
                    // the last drawn text can still be scrolled into view.
                    float max_scroll_offset = Math.Max(m_renderWidth, _args.DisplayX);
                    float new_scroll_offset = Math.Min(max_scroll_offset, _args.DisplayX + width * 0.25f);
                    m_scrollOffset = new_scroll_offset - width;
                }
            });
        }

        /// <summary>
        /// The usable width for text: the content width minus 4 px kept for the caret, minus the
        /// horizontal offset and the clip offset when they are set. For example, 204 px of content
        /// with a 10 px offset leaves 190 px.
        /// </summary>
        protected float GetTextAreaWidth()
        {
            float scale = DPIPixelToScreenConversion;

            // Document Width
            float ret = Layout.GetRelativeAreaRect(eGUIArea.Content).w - 4; // Leave room on the right for the cursor

            // Offset Width
            if (TextHorizontalOffset != null)
            {
                ret -= GUILayout.CalculateValue(scale, TextHorizontalOffset);
            }

            // Clip Width
            if (TextClipOffset != null)
            {
                ret -= GUILayout.CalculateValue(scale, TextClipOffset);
            }

            return ret;
        }

        /// <summary>
        /// Gaining focus starts an edit; losing focus either ends it now or, while a context menu
        /// from this box is open, waits for that menu to close.
        /// </summary>
        protected virtual void FocusChangeEvent(bool _focus)
        {
            if (m_bDisableInput)
                return;

            if (Destroyed)
            {
                // Can destroyed during rendering 
                return;
            }

            m_focused = _focus;
            m_cursorTimer = 0.0f;
            RequireRender = true;

            if (_focus)
            {
                // The baseline for Escape-revert and for detecting changes on Enter or focus loss.
                UneditedText = Text;
                TextEditorManager.SetInputSource(this, m_docView);
                // Hooks the per-frame handler that drives the caret blink while focused.
                m_registration_TextBox_ProcessEvent = WindowManager.OnProcess.DoEveryTime(TextBox_ProcessEvent);
                // Select-all is deferred to the post-layout pass and skipped if the box is
                // destroyed before it runs.
                if (AlwaysSelectOnFocus || (SelectOnFlowFocus && IDE.WindowManager.ActiveByFlow))
                {
                    // For some reason, getting more layout changes after e.g. Tab is pressed. Delaying fixes here, whilst
                    // avoiding messing up serialization with unneeded events.
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        if (Destroyed)
                        {
                            return;
                        }
                        SelectAll();
                    });
                }
            }
            else
            {
                // Opening the context menu takes focus; the blink is stopped and the edit is left
                // open until the menu deactivates.
                if (ContextMenu != null && !ContextMenu.RequestDisabled)
                {
                    m_registration_TextBox_ProcessEvent?.Remove();
                    ContextMenu.OnActiveStateChange.DoEveryTime(onActiveStateChange);
                    return;
                }

                TextBoxLostFocus();
            }


            // Runs when the menu deactivates: it unhooks itself and ends the edit only if focus
            // did not come back to the box.
            void onActiveStateChange(bool _state)
            {
                if (_state || Destroyed || ContextMenu == null || ContextMenu.Destroyed)
                    return;

                ContextMenu.OnActiveStateChange.Remove(onActiveStateChange);

                if (HasFocus)
                    return;

                TextBoxLostFocus();
            }
        }

        /// <summary>
        /// Ends the current edit: clears the selection, raises OnTextUpdated if the text differs
        /// from the baseline, fires any pending delayed change at once, raises OnInputComplete
        /// unless KeyDownEvent is already raising it, and stops the blink handler.
        /// </summary>
        protected virtual void TextBoxLostFocus()
        {
            // Cancel selection since textbox no longer focused
            m_docView.CancelSelection();

            // A null baseline means no edit was started through focus, so no update is reported.
            if (UneditedText != null && !UneditedText.Equals(Text))
            {
                UneditedText = Text;
                if (OnTextUpdated.HasListeners)
                {
                    OnTextUpdated.Throw(Text);
                }
            }

            if (m_delayTimer != null)
            {
                TextBox_ThrowDelayedChange();
            }

            if (!m_throwingInputComplete)
            {
                if (OnInputComplete.HasListeners)
                    OnInputComplete.Throw(Text);
            }

            m_registration_TextBox_ProcessEvent?.Remove();
        }

        /// <summary>
        /// Draws the whole content area: the grey default caption when the box is empty and
        /// unfocused, otherwise the text, selection and caret shifted left by the scroll offset.
        /// </summary>
        protected void TextBox_ClientRenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // Render the highlight and the text

            RenderData renderData = m_docView.GetRenderData();

            SolbeTec.Graphics.FontTTFforDPI font = m_styleConfig.GetFont();
            float fontHeight = font.FontHeight;

            // Centres the line vertically; for example a 20 px area with a 12 px font starts the
            // text 4 px down.
            float ypos = (_contentArea.h - fontHeight) * 0.5f;
            point pos = new point(_contentArea.x - (TextOffsetDisabled ? 0f : m_scrollOffset), _contentArea.y + ypos);

            if (TextHorizontalOffset != null)
            {
                pos.x += TextHorizontalOffset.ToPixels(_contentArea.w, this);
            }

            if (HasFocus == false && !string.IsNullOrEmpty(DefaultText))
            {
                // The caption is drawn only when the document has no lines or its first line is
                // empty, and in that case the normal text pass is skipped.
                if ((0 == renderData.TextLines.Count) || string.IsNullOrEmpty(renderData.TextLines[0].Text))
                {
                    SolbeTec.TextEditor.TextRenderer.DrawText(DefaultText, pos.x, pos.y, font,
                                     SolbeTec.Graphics.eFontAlign.Left, SolbeTec.Graphics.eFontAlign.Centre, _colour: DefaultTextColour);

                    return;
                }
            }

            //Configuring the Text Renderer to use our settings window to render the cursor and selection
            float tabOffset = (m_settings.StyleConfig.SpaceWidth * m_settings.Options.TabSize);

            // The tab width is the space width times the tab size, for example 6 px times 4 gives
            // 24 px.
            bool renderCursor = DrawCursor();
            if (ObscureText)
            {
                // Both draw paths return the drawn width, which is stored for scroll clamping.
                m_renderWidth = SolbeTec.TextEditor.TextRenderer.DrawTextObscured(renderData, pos, tabOffset, this.m_settings.StyleConfig,
                                                                                    renderCursor, ObscuredChar);
            }
            else
            {
                m_renderWidth = SolbeTec.TextEditor.TextRenderer.DrawText(renderData, pos, tabOffset, this.m_settings.StyleConfig,
                                                                            renderCursor, _vAlign: SolbeTec.Graphics.eFontAlign.Left);
            }
        }

        /// <summary>
        /// The caret shows during the first half of each 1000 ms cycle, and only while the box has
        /// focus.
        /// </summary>
        protected bool DrawCursor()
        {
            return m_focused && m_cursorTimer < m_blinkTimeMS;
        }

        protected void TextBox_ProcessEvent(TimeSpan _deltatime)
        {
            if (m_focused)
            {
                bool prev = DrawCursor();

                // Setting the timer to twice the blink time hides the caret, because that value is
                // never below the half-period, and keeps it hidden while the application is in the
                // background.
                if (SolbeTec.Graphics.DesktopManager.IsApplicationBackground())
                {
                    // Freeze any cursor blink in the background
                    m_cursorTimer = m_blinkTimeMS * 2;
                }
                else
                {
                    // The timer wraps at twice the blink time, so it stays in the range 0 to 1000
                    // ms.
                    m_cursorTimer = (m_cursorTimer + (float)_deltatime.TotalMilliseconds) % (m_blinkTimeMS * 2);
                }

                // A redraw is requested only when the caret actually switches between shown and
                // hidden, not on every frame.
                if (prev != DrawCursor())
                {
                    RequireRender = true;
                }
            }
        }

        private void TextBox_OnFontChanged(global::SolbeTec.Graphics.FontTTF _font)
        {
            TextBox_UpdateAutoHeight(m_styleConfig.DpiFont);
        }

        /// <summary>
        /// Sets the gadget height to the font height plus the top and bottom clip, converted at the
        /// gadget's DPI.
        /// </summary>
        protected void TextBox_UpdateAutoHeight(SolbeTec.Graphics.FontTTFforDPI _dpiFont)
        {
            if (_dpiFont != null)
            {
                float newHeight = _dpiFont.FontHeight;
                GUIMeasurement[] clip = Clip;
                float screenConversion = DPIPixelToScreenConversion;
                // Clip index 1 is the top and index 3 the bottom; for example a 14 px font with 2
                // px top and bottom clip gives 18 px.
                if (clip != null)
                {
                    // Add clipping for top and bottom
                    newHeight += clip[1].ToPixelsWithSpecificDpi(screenConversion);
                    newHeight += clip[3].ToPixelsWithSpecificDpi(screenConversion);
                }

                GUIMeasurement heightMeasurement = new GUIMeasurement(newHeight);
                // Height is only reassigned when it actually differs, so an unchanged font does
                // not cause a new layout.
                if (!heightMeasurement.Equals(Height))
                {
                    Height = heightMeasurement;
                }
            }
        }

        public void Load(System.Xml.XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(System.Xml.XmlElement _node, SolbeTec.GUI.Layout.LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout(this, _node, _instance, true);
        }

        /// <summary>
        /// The gadget element is written first, then the text box attributes on it, then its child
        /// contents.
        /// </summary>
        public virtual System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
        {
            System.Xml.XmlElement element = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);

            SaveTextBoxAttributes(element);

            LayoutManager.SaveContents(this, element, _parentDocument);

            return element;
        }

        /// <summary>
        /// Text and both captions are written every time, while offsets and the caption colour are
        /// written only when set.
        /// </summary>
        protected virtual void SaveTextBoxAttributes(System.Xml.XmlElement _node)
        {
            _node.SetAttribute("text", this.Text);
            _node.SetAttribute("default_caption", this.DefaultText);
            _node.SetAttribute("localise_default_caption", this.DefaultLocalisation);

            if (TextHorizontalOffset != null)
            {
                _node.SetAttribute("text_hoffset", TextHorizontalOffset.ToString());
            }
            if (TextClipOffset != null)
            {
                _node.SetAttribute("text_hclip", TextClipOffset.ToString());
            }
            if (DefaultTextColour != null)
            {
                _node.SetAttribute("default_colour", DefaultTextColour.ToString());
            }
        }

        #region Inspector Properties
        public bool IsLengthyInputOperation
        {
            get
            {
                return true;
            }
        }
        public bool BlockShiftShortcuts
        {
            get
            {
                // Shift-adjusted shortcuts are blocked here because most inspector inputs are
                // numeric; in a text box the shifted increments remain reachable with Ctrl+Shift.
                return true;  // Most inspector inputs are numeric, shift adjusted increments in a text box can be accessed by ctrl + shift.
            }
        }

        public virtual string ValueToString()
        {
            return Text;
        }

        public virtual void ValueFromString(string _value)
        {
            Text = _value;
        }

        /// <summary>
        /// The inspector's value event refers to OnTextUpdated, so inspector listeners see
        /// committed edits from Enter or focus loss rather than every keystroke.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref OnTextUpdated;

        public bool HookOnValueChanged
        {
            get { return true; }
        }

        public eInspectorCoalesceState CurrentState { get; protected set; }
        /// <summary>
        /// The reset style is applied first so that states without their own style fall back to it,
        /// then the matching state style replaces it.
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            RequireRender = true;
            StyleName = "text_box_inspector_reset";
            switch (_state)
            {
                case eInspectorCoalesceState.Error:
                    StyleName = "text_box_inspector_error";
                    break;
                case eInspectorCoalesceState.Identical:
                    StyleName = "text_box_inspector_identical";
                    break;
                case eInspectorCoalesceState.Differing:
                    StyleName = "text_box_inspector_differing";
                    break;
                case eInspectorCoalesceState.Disallowed:
                    StyleName = "text_box_inspector_disallowed";
                    break;
            }
        }
        #endregion Inspector Properties

        /// <summary>
        /// The box shows a single line, so the viewer always reports one visible line.
        /// </summary>
        public virtual int GetVisibleLineCount()
        {
            return 1;
        }

        /// <summary>
        /// Maps a gadget position to a caret position on the single line: the scroll offset is
        /// added and the horizontal offset taken away, and the line is always 0.
        /// </summary>
        public virtual void ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine, point lineTopBot = null)
        {
            _cursorLine = 0;
            // Example: gadget x 30 with scroll 50 and a 4 px offset gives caret x 30 + 50 - 4 =
            // 76.
            _cursorX = _gadgetX + (TextOffsetDisabled ? 0 : (int)m_scrollOffset);

            if (TextHorizontalOffset != null)
            {
                _cursorX = _cursorX - (int)TextHorizontalOffset.ToPixels(this);
            }
        }

        /// <summary>
        /// The inverse of ClipPosToCursorPos: caret x 76 with scroll 50 and a 4 px offset maps back
        /// to 76 - 50 + 4 = 30, and y is always 0.
        /// </summary>
        public virtual void CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY)
        {
            _gadgetX = _cursorX - (TextOffsetDisabled?0:(int)m_scrollOffset);
            if (TextHorizontalOffset != null)
            {
                _gadgetX = _gadgetX + (int)TextHorizontalOffset.ToPixels(this);
            }
            _gadgetY = 0;
        }
    }
}
