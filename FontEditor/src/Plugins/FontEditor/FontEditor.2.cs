/*
 * Provides the editor window for one font resource. It builds the "font_editor" layout, binds it
 * to a GMFont, turns gadget events into undoable font changes, and routes the font's
 * property-change notifications back into the gadgets through MonitorFontProperties. The static
 * OpenFontEditors map links each font to its open editor, so a request for a font that is already
 * open focuses the existing window instead of creating a second one. Initialise picks the route
 * from its first parameter: saved layout XML, a bookmark, or a list of resources. A separate range
 * dialog collects characters, and CreateRanges merges them into the font's ranges as contiguous
 * runs. ClosePlugin removes the subscriptions and the map entry that InitFontEditor set up.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using System.Linq;
using System.Text;


using Core.CoreOS.FileAPI;

using SolbeTec.Resources;
using SolbeTec.Plugins.ToolPlugins;

using SolbeTec.Constants;

using Core.GadgetAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.ContextMenu;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Tools;
using SolbeTec.GUI.Styles;

using CorePlugins.Attributes;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using SolbeTec.Core.SAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User.UserPrefs;
using SolbeTec.FileAPI;
using SolbeTec.KeyboardShortcuts;

using SolbeTec.Graphics;
using SolbeTec.Utils.UX;

namespace SolbeTec.Plugins.FontEditor
{
    /// <summary>
    /// Each instance edits at most one font at a time, held in Font. A request that opens several
    /// fonts makes one instance per font: the first is opened here and the rest go through the open
    /// command.
    /// </summary>
    [Module("Font Editor", "Add and edit fonts and their settings")]
    public class FontEditor : IProvideIDE, IDisposable, KeyboardShortcuts.IShortcutContext, IResourceEditor
    {
        #region Data Structures

        /// <summary>
        /// This class defines an ordered tuple of information that can be 
        /// used to transport a font entry around in the system.
        /// </summary>
        public class FontBookmark : Bookmark, IEquatable<FontBookmark>
        {
            #region Member Data and Properties

            /// <summary>
            /// Setter passes the value through the base class's Preprocess and casts the result
            /// with "as", so a result that is not a GMFont leaves the field null.
            /// </summary>
            public GMFont _fontId {

                get {

                    return m_fontId;
                }
                set {

                    m_fontId = Preprocess(value) as GMFont;
                }
            }

            private GMFont m_fontId;

            /// <summary>
            /// The font itself is the resource shown when the bookmark is inspected.
            /// </summary>
            public override ResourceBase InspectableResource {
                get { return m_fontId; }
            }
            #endregion

            /// <summary>
            /// Anything that is not a FontBookmark, including null, is unequal. Other values go to
            /// the typed overload.
            /// </summary>
            public override bool Equals(object obj) {
                var rhs = obj as FontBookmark;
                if (rhs == null)
                {
                    return false;
                }

                return this.Equals(rhs);
            }

            /// <summary>
            /// Hash depends only on _fontId, matching the typed Equals below, which also looks only
            /// at the font.
            /// </summary>
            public override int GetHashCode()
            {
                return this._fontId.GetHashCode().GetHashCode();
            }
            /// <summary>
            /// Two bookmarks are equal when they are the same instance or their _fontId values
            /// compare equal with ==. Gadget and owner are ignored, so bookmarks on different
            /// windows of the same font match.
            /// </summary>
            public bool Equals(FontBookmark _rhs)
            {
                if (_rhs == null)
                { return false; }
                if (this == _rhs)
                { return true; }
                if (this._fontId == _rhs._fontId)
                    return true;

                return false;
            }

        };

        #endregion

        /// <summary>
        /// Assigned by PluginInitialised, reloaded by OnPrefsChange when a font editor preference
        /// changes, and set back to null by Unload.
        /// </summary>
        public static FontEditorPreferences Preferences;

        /// <summary>
        /// One entry per font with an open editor: InitFontEditor adds it and ClosePlugin removes
        /// it. Dictionary.Add throws on a duplicate key, so callers check TryGetValue before
        /// opening. Unload sets the map to null and Initialise recreates it.
        /// </summary>
        private static Dictionary<GMFont, FontEditor> OpenFontEditors = new Dictionary<GMFont, FontEditor>();

        #region Member Variables


        private ComboBox m_comboTextureGroups;

        private ModulePackage m_ide;	// Passed in by SolbeTec
        private Window m_FontEditor;
        private Window m_FontRangeEditor;
        private ComboBox m_FontList;
        private ComboBox m_fontStyleName;
        /// <summary>
        /// True while UpdateFontStyles refills the style combo, so the selection events it raises
        /// are not written back to the font.
        /// </summary>
        private bool m_ignoreStyleChanged;
        private MultiLineTextBox m_EditBox;
        private MultiLineTextBox m_RangeEditBox;
        /// <summary>
        /// Characters collected by the range dialog. OnRangeTextChanged keeps it in step with
        /// typing, and the dialog turns it into ranges when it closes through the add button.
        /// </summary>
        private string m_rangeString;
        public GMFont Font;
        private List<Label> RangeList;
        private List<Label> CharList;
        /// <summary>
        /// Grid row of the highlighted range, or -1 when none is selected. Row 0 of the grid is the
        /// header, so range rows start at 1.
        /// </summary>
        private int m_CurrentRow;
        private bool m_NewRangeDialogOpen;
        /// <summary>
        /// Guards CreateRangeDialog so that only one range dialog per editor exists. It is cleared
        /// when that dialog finishes closing.
        /// </summary>
        private bool RangeOpen;
        /// <summary>
        /// Set around the UpdateFontStyles call in MonitorFontProperties, so the notifications it
        /// triggers are ignored instead of handled again.
        /// </summary>
        private bool m_ignoreChangeEvent;
        private Grid m_RangesGrid;
        private Label m_ttfPath;
        private Label m_missingFontItem;
        private Button m_regenerate;
        private Button m_addrange;
        private Button m_delrange;
        private RadioGroup m_radioAA;
        private RadioButton m_radioSample;
        private RadioButton m_radioPreview;
        private Image m_imagePreview;
        private Label m_glyphError;
        private Label m_labelTextureSize;
        private CheckBox m_includeTTF;
        private CheckBox m_enablesdf;
        private ConfirmDialog m_upgradeFontDialog;
        /// <summary>
        /// Remembers that the sample radio was selected when the font went missing, so the sample
        /// can be selected again once the font is available.
        /// </summary>
        private bool m_switchedPreviewForUser;
        private GUIBase m_legacyPanel;
        /// <summary>
        /// When set, the next preview update reloads the image even if its path changed. Every
        /// result of the existence check clears it again.
        /// </summary>
        private bool m_forceReloadPreview;
        private Window m_optionsWindow;
        private Label m_noPreviewLabel;
        private GUIBase m_regenTimeStamp;

        /// <summary>
        /// Gadgets that ToggleFontEditorAllowInput switches on or off together. It stays null until
        /// the end of InitFontEditor, and toggling before then only closes the options window.
        /// </summary>
        private IList<GUIBase> m_toggleInputGadgets;

        /// <summary>
        /// Shortcuts registered by AddShortcuts, kept so that ClosePlugin can unregister exactly
        /// these.
        /// </summary>
        private IReadOnlyList<Shortcut> m_shortcuts;

        #region CSS
        // Font Editor CSS
        public class FontRangeColour
        {
            /// <summary>
            /// Exposed to the style system under the key "range_colour". HighlightRangeRow paints
            /// the selected grid row with it.
            /// </summary>
            [CSS("range_colour", "Colour of the bar of a selected font range")]
            public Colour SelectedRangeColour { get; set; }

            public FontRangeColour()
            {
                // Default colour first. StyleManager.Set under "font_range_selection" can then
                // replace it from the stylesheet.
                this.SelectedRangeColour = new Colour(0xff404040);
                StyleManager.Set(this, "font_range_selection");
            }
        }
        FontRangeColour FontEditorColours;
        #endregion

        /// <summary>
        /// Caps both the text the range edit box shows and the sample string each grid row shows.
        /// The longer text is cut and a "too many glyphs" note is appended.
        /// </summary>
        private const int MAX_RANGE_LENGTH = 512; // Chars allowed in a range

        #endregion

        #region Interface Members

        /// <summary>
        /// A single-element array with the edited font. After ClosePlugin this is an array holding
        /// null.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds() {
            return new[] { Font };
        }

        /// <summary>
        /// Used to register layout saving and the bookmark type, and in Initialise to open extra
        /// editors for the remaining fonts.
        /// </summary>
        public String OpenCommand
        {
            get
            {
                return "open_font_editor";
            }
        }

        /// <summary>
        /// Decided in ProjectBeginSave and read, then cleared, in ProjectSaved. It tells whether
        /// the save is expected to write a new texture.
        /// </summary>
        bool m_fontGeneratedNewTexture;

		// Called from the IDE when Studio loads.
		public static void PluginInitialised()
		{
            // The preferences type must be registered before Get can return its instance.
            PreferencesManager.Register(typeof(FontEditorPreferences));

            FontEditor.Preferences = PreferencesManager.Get<FontEditorPreferences>();
            // Cast to the delegate type so that the Remove call in Unload matches the same
            // handler.
            PreferencesManager.OnChange.DoEveryTime((PreferencesManager.PreferenceChangeEvent)OnPrefsChange);
		}
		
		// Called from the IDE when Studio unloads.
		public static void Unload()
		{
            PreferencesManager.Unregister(typeof(FontEditorPreferences));

            PreferencesManager.OnChange.Remove((PreferencesManager.PreferenceChangeEvent)OnPrefsChange);


            // Callers may run this after Unload has already set the map to null.
            if (FontEditor.OpenFontEditors != null)
            {
                // ToList copies the editors first, because ClosePlugin removes entries from the
                // dictionary, and changing a Dictionary while enumerating it throws.
                foreach(FontEditor ft in FontEditor.OpenFontEditors.Values.ToList())
                {
                    ft.ClosePlugin();
                }
            }

            FontEditor.OpenFontEditors = null;
            FontEditor.Preferences = null;

		}

        private static void OnPrefsChange(List<string> _settings)
        {
            // Only settings whose key starts with this prefix cause the preferences object to be
            // fetched again.
            string prefix = "machine.Font Editor";
            if (_settings.Any(_s => _s.StartsWith(prefix)))
            {
                FontEditor.Preferences = PreferencesManager.Get<FontEditorPreferences>();
            }
            return;
        }

        #endregion
        #region Properties

        public ModulePackage Package { 
            get {
                return m_ide;
            }
        }

        private Utils.IBookmarkManager BookmarkManager {
            get {
                return IDE.BookmarkManager;
            }
        }

        #endregion

        #region Plugin Functions
        /// <summary>
        /// Closing with the Cancel reason still fires OnCloseBegin, which runs ClosePlugin.
        /// </summary>
        [PluginFunction("close_font_editor", "close_project_layout", "Close script editor")]
		public void close_font_editor()
		{
            if (m_FontEditor != null) {

                m_FontEditor.Close(eWindowCloseReason.Cancel);
            }

        }

        [PluginFunction("set_bookmark", "", "Set a bookmark")]
        public FontBookmark SetBookmark() {

            FontBookmark bookmark = new FontBookmark();
            bookmark._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            bookmark._owner = this;
            bookmark._fontId = this.Font;
            
            return bookmark;
        }

        /// <summary>
        /// Reopens a bookmark. If its font already has an editor, that window is focused and this
        /// instance is deactivated because it hosts nothing. Otherwise this instance opens an
        /// editor for the font in the current workspace. Either way the bookmark's owner is updated
        /// to the window's owner and "update_bookmark" is run.
        /// </summary>
        public void GetBookmark(Utils.Bookmark _bookmark) {
            
            FontBookmark fontMark = _bookmark as FontBookmark;
            if(fontMark == null)
                return;

            FontEditor editorInstance;
            Window fontWindow;
            if (fontMark._fontId != null && OpenFontEditors.TryGetValue(fontMark._fontId, out editorInstance))
            {

                fontWindow = editorInstance.m_FontEditor;

                m_ide.WindowManager.SetFocus(fontWindow, true, false, false);
                m_ide.WindowManager.PanToGadget(fontWindow);
                // Cleanup if we were a middle-mouse click.
                // We didn't create a new resource editor, so we are not required anymore.
                PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
            }
            else
            {
                TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;

                GMFont themeFromID = fontMark._fontId as GMFont;
                // A bookmark without a font cannot open anything, so the module is deactivated and
                // the bookmark is left unchanged.
                if (themeFromID != null)
                    fontWindow = InitFontEditor(themeFromID, workspaceTab);
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                    return;
                }
            }

            // fontWindow is set on both branches that reach this point.
            fontMark._owner = fontWindow.Owner;
            Command.execute("update_bookmark", fontMark);
        }

        #endregion

        #region Update Combobox from currently selected font
        /// <summary>
        /// Refresh widgets which are dependent on our font instance and which might
        /// emit change events themselves if we use the commonly used updating functions.
        /// </summary>
        private void UpdateFont()
        {
            // Model notifications can arrive after the window has been torn down, so nothing is
            // touched once the edit box is destroyed.
            if (m_EditBox.Destroyed)
            {
                return;
            }

            // The font assignments up to EndUpdateFont form one batch on the edit box.
            m_EditBox.BeginUpdateFont();
            
            if (m_EditBox.FaceDescriptor == null)
            {
                // SetFaceDescriptorFromFont fills an existing descriptor, so one is created the
                // first time.
                m_EditBox.FaceDescriptor = new FaceOpDescriptor();
            }

            SolbeTec.Utils.FontHelper.SetFaceDescriptorFromFont(m_EditBox.FaceDescriptor, Font);
                      
            m_EditBox.FontItalic = Font.italic;
            m_EditBox.FontBold = Font.bold;
            m_EditBox.FontSize = Font.size;
            m_EditBox.FontName = Font.fontName;
            // Any AntiAlias mode whose integer value is above zero counts as antialiased in the
            // sample box.
            m_EditBox.FontAntiAlias = (int)Font.AntiAlias > 0;
            m_EditBox.FontStyleName = Font.styleName;

            m_EditBox.EndUpdateFont();

            UpdateErrorLabel();

            if (CharList != null)
            {
                foreach (Label item in CharList)
                {
                    // Sample labels of the range rows take the font's family and style but keep
                    // their own requested size, with antialiasing off.
                    item.SetFont(Font.fontName, item.Font.RequestedSize, eAntiAliasMode.None, 0, Font.styleName);
                }
            }

            if (m_RangeEditBox != null && !m_RangeEditBox.Destroyed)
            {
                // The range dialog's box follows family, weight, slant, antialiasing and style,
                // but keeps its own size.
                m_RangeEditBox.BeginUpdateFont();

                m_RangeEditBox.FontItalic = Font.italic;
                m_RangeEditBox.FontBold = Font.bold;
                m_RangeEditBox.FontName = Font.fontName;
                m_RangeEditBox.FontAntiAlias = (int)Font.AntiAlias > 0;
                m_RangeEditBox.FontStyleName = Font.styleName;
                m_RangeEditBox.EndUpdateFont();
            }

            // Every font change also refreshes the preview choice, legacy mode and whether input
            // is allowed.
            UpdatePreviewRadioButtons();

            ToggleLegacyMode(Font.maintainGms1Font);
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
        }

        /// <summary>
        /// Worked case: the sample is selected and the font is uninstalled. The flag is set, the
        /// sample radio is deactivated and the texture preview is selected. When the font is
        /// installed again, the sample is reactivated and selected again, and the flag is cleared.
        /// If the user had the texture preview selected already, the flag stays false and the
        /// preview stays selected.
        /// </summary>
        private void UpdatePreviewRadioButtons()
        {
            if(!FontManager.IsFontAvailable(Font.fontName))
            {
                // If the sample is currently shown and the font becomes missing,
                // override selection so user gets the image, but remember selection
                // for when the font is found.
                if(m_radioSample.Selected) 
                {
                    m_switchedPreviewForUser = true;
                }
                m_radioSample.Deactivated = true;
                m_radioPreview.Selected = true;
            }
            else
            {
                m_radioSample.Deactivated = false;

                // If switcheds selected the image but the sample preview is now available and the sample
                // was previouysly selected, switch back.
                if (m_switchedPreviewForUser)
                {
                    m_radioSample.Selected = true;
                    m_switchedPreviewForUser = false;
                }
            }
        }

        /// <summary>
        /// With the sample selected, the text box is shown and the image and size label are hidden.
        /// With the texture preview selected, the image is shown and UpdatePreviewTexture hides the
        /// text box and decides which labels to show.
        /// </summary>
        private void UpdatePreviewStateFromRadio()
        {
            if (m_radioSample.Selected)
            {
                m_imagePreview.RequestDisabled = true;
                m_EditBox.RequestDisabled = false;
                m_labelTextureSize.RequestDisabled = true;
            }
            else
            {
                m_imagePreview.RequestDisabled = false;
                UpdatePreviewTexture();
            }
        }

        /// <summary>
        /// Attempt to show the generated font texture as the preview.
        /// </summary>
        private void UpdatePreviewTexture()
        { 
            // The existence check below runs asynchronously, and each of its outcomes sets the
            // image, size label and "no preview" label itself.
            m_EditBox.RequestDisabled = true;

            string fullPath = Font.GetFullFontTexturePath();
            FileSystem.FileExists(fullPath, (_result, _data) =>
            {
                if ((FileError)_result == FileError.FileSuccess)
                {
                    // The path is compared after macro expansion. A new path is assigned and
                    // reloaded only when a reload is forced. An unchanged path is always reloaded,
                    // so a texture regenerated in the same place shows up.
                    if (MacroExpansion.Expand(fullPath) != m_imagePreview.ImagePath)
                    {
                        m_imagePreview.ImagePath = fullPath;

                        if (m_forceReloadPreview)
                        {
                            m_imagePreview.ReloadCurrentFrame();
                        }
                    }
                    else
                    {
                        m_imagePreview.ReloadCurrentFrame();
                    }
                    m_forceReloadPreview = false;
                    
                    // Cancel out of "no preview" state
                    m_noPreviewLabel.RequestDisabled = true;

                    m_labelTextureSize.RequestDisabled = false;

                    // The size label first shows the frame texture's size, then shows the decoded
                    // image's size once that image finishes loading.
                    Graphics.TextureRef t = m_imagePreview.GetFrameTexture(0);
                    m_labelTextureSize.LocalisationArguments = new string[]{t.width.ToString(), t.height.ToString()};
                    t.GetActualTexture().ImageRef.OnLoad.DoOnce((img) =>
                    {
                        m_labelTextureSize.RequestDisabled = false;
                        m_labelTextureSize.LocalisationArguments = new string[]{ img.width.ToString(), img.height.ToString()};
                        return;
                    });
                    return;
                }

                // The file does not exist (non-success result): show the "no preview" label and
                // hide the size label.
                m_forceReloadPreview = false;

                // Error path: show the "no preview" state
                m_noPreviewLabel.RequestDisabled = false;

                m_labelTextureSize.RequestDisabled = true;
            },
            (fileError, errorString, obj) => {

                // An error during the check is handled the same way as a file that does not exist.
                m_forceReloadPreview = false;

                // Error path: show the "no preview" state
                m_noPreviewLabel.RequestDisabled = false;

                m_labelTextureSize.RequestDisabled = true;
            });
        }

        /// <summary>
        /// The missing-font message takes priority. Otherwise the font is resolved with the
        /// editor's bold and italic flags at Dpi.UnitScale, the same DPI the sample box is forced
        /// to. The replacement-glyph warning is shown only when that face has to use replacement
        /// glyphs.
        /// </summary>
        private void UpdateErrorLabel()
        {
            if(m_glyphError == null) {
                return;
            }

            if (!FontManager.IsFontAvailable(Font.fontName))
            {
                m_glyphError.LocalisationCaption = "FontEditor_MissingFontError";
                m_glyphError.ToolTipLocalisationCaption = "FontEditor_MissingFontError_Tooltip";
                m_glyphError.RequestDisabled = false;
                return;
            }


            // Starts with no style flags and adds Bold and Italic as the font asks.
            eFontStyleFlags fontStyle = 0;
            if (Font.bold) {

                fontStyle |= Graphics.eFontStyleFlags.Bold;
            }
            if (Font.italic) {
                fontStyle |= Graphics.eFontStyleFlags.Italic;
            }

            var resource = FontManager.GetFont(Font.fontName, Font.size, fontStyle,
                Font.AntiAlias == 0 ? eRenderMode.Normal : eRenderMode.Mono, Font.styleName, true);
            FontTTFforDPI t = resource.FindByDPI(Dpi.UnitScale);

            m_glyphError.LocalisationCaption = "FontEditor_ReplacementGlyphError";
            m_glyphError.ToolTipLocalisationCaption = "FontEditor_ReplacementGlyphError_Tooltip";
            m_glyphError.RequestDisabled = !t.UsesReplacementGlyphs;
        }

        #endregion

        #region Edit box range
        /// <summary>
        /// Writes the bounds back into the two boxes and replaces the whole collected string with
        /// the codes from _start to _end, skipping codes below 32. For example, 48..57 gives
        /// "0123456789", and 0..40 gives only the nine characters from 32 to 40.
        /// </summary>
        private void SetRange(int _start, int _end, MultiLineTextBox _EditBox, NumericTextBox _StartRange, NumericTextBox _EndRange)
        {
            _StartRange.Text = _start.ToString();
            _EndRange.Text = _end.ToString();

            // Pick up standard characters
            StringBuilder s = new StringBuilder();

            for (int i = _start; i <= _end; ++i)
            {
                if (i >= 32)
                {
                    s.Append((char)i);
                }
            }

            m_rangeString = s.ToString();

            SetRangeText(m_rangeString);
        }

        /// <summary>
        /// Keeps m_rangeString equal to what the user types in the range box.
        /// </summary>
        void OnRangeTextChanged( string _text)
        {
            if (m_RangeEditBox != null)
            {
                m_rangeString = m_RangeEditBox.Text;
            }
        }

        /// <summary>
        /// The change handler is removed while the text is set, so m_rangeString keeps the full
        /// unfiltered string while the box shows the filtered text. Example: 600 collected
        /// characters that all have glyphs. The box shows the first 512 plus the "too many glyphs"
        /// note, while m_rangeString still holds all 600.
        /// </summary>
        private void SetRangeText(string _text)
        {
            if (m_RangeEditBox != null && !m_RangeEditBox.Destroyed)
            {
                m_RangeEditBox.OnTextChanged.Remove(OnRangeTextChanged);
                FontTTFforDPI f = m_RangeEditBox.StyleConfig.DpiFont;

                // Glyphs do not function in font range edit box sanely, so strip them.
                StringBuilder s = new StringBuilder();
                foreach (char c in _text)
                {
                    // Characters the box's own font has no glyph for are left out of the displayed
                    // text only.
                    if (f.GetGlyph(c) != null)
                    {
                        s.Append(c);
                    }

                    // Limit strings to maximum length to prevent hanging GM:Studio
                    if (s.Length >= MAX_RANGE_LENGTH)
                    {
                        s.Append(" " + Language.GetString("fonteditor_toomanyglyphs"));
                        break;
                    }
                }
                m_RangeEditBox.Text = s.ToString();

                m_RangeEditBox.OnTextChanged.DoEveryTime(OnRangeTextChanged);
            }
        }

        /// <summary>
        /// Appends each character of _seq that is 32 or above and not yet in _lookup to
        /// m_rangeString. Because the lookup is shared across calls, a character seen in an earlier
        /// string or file is not appended again. Example: "abca" then "bd" adds "abc" and then "d".
        /// </summary>
        private void AddTextSequence(String _seq, Dictionary<char, bool> _lookup, MultiLineTextBox _EditBox)
        {
            foreach (char letter in _seq)
            {
                if(letter < 32) {
                    continue;
                }

                bool dummy = false;
                if (_lookup.TryGetValue(letter, out dummy)) {

                    continue;
                }

                // The lookup and the collected string are updated together under a lock on the
                // edit box object.
                lock (_EditBox)
                {
                    _lookup.Add(letter, true);
                    m_rangeString += letter;
                }

            }

            SetRangeText(m_rangeString);
        }

        /// <summary>
        /// Reads every project script file asynchronously and feeds the text between each pair of
        /// double quotes to AddTextSequence. Progress rises by 1/count per finished file, for
        /// example by 0.25 each for four files, whether the read succeeded or failed. The bar
        /// completes when the last callback brings TotalFiles to zero.
        /// </summary>
        private void ScanFiles(List<String> _files, MultiLineTextBox _EditBox)
        {
            float ProgDelta = 1.0f / _files.Count;
            float ProgTotal = 0;
            int TotalFiles = _files.Count;

            m_ide.WindowManager.UpdateProgressBar("Process", 0.0f);
            
            Dictionary<Char, bool> lookup = new Dictionary<char, bool>();

            foreach (String name in _files)
            {
                // Names are relative to the project, so they are joined onto the project directory
                // macro.
                String FullName = RalvoVel.Combine("${project_dir}", name);
                String Text = "";

                FileSystem.ReadText(FullName, (_result, _userData) =>
                {
                    Text = _result as string;

                    // Quotes are paired left to right: in a "hi" b "yo" the strings hi and yo are
                    // taken, and the search resumes after each closing quote. Escaped quotes get
                    // no special treatment.
                    int Pos = Text.IndexOf('\"');
                    while (Pos >= 0)
                    {
                        if (Pos > Text.Length)
                            break;

                        int Pos2 = Text.IndexOf('\"', Pos + 1);

                        if (Pos2 < 0)
                            break;

                        String Stext = Text.Substring(Pos + 1, Pos2 - Pos - 1);

                        AddTextSequence(Stext, lookup, _EditBox);

                        Pos = Text.IndexOf('\"', Pos2 + 1);
                    }

                    // These counters are shared with the error callback below, so every file
                    // counts exactly once toward completion.
                    TotalFiles--;
                    ProgTotal += ProgDelta;

                    if (TotalFiles == 0)
                    {
                        m_ide.WindowManager.CompleteProgressBar("Process");
                    }
                    else
                    {
                        m_ide.WindowManager.UpdateProgressBar("Process", ProgTotal);
                    }
                    
                    return;
                },
                (_result, _message, _userData) =>
                {
                    TotalFiles--;
                    ProgTotal += ProgDelta;

                    if(TotalFiles == 0)
                    {
                        m_ide.WindowManager.CompleteProgressBar("Process");
                    }
                    else
                    {
                        m_ide.WindowManager.UpdateProgressBar("Process", ProgTotal);
                    }
                    

                    return;
                }, 0, null, FullName);                
            }
        }

        /// <summary>
        /// Adds every character of a chosen text file to the collected string. A read error leaves
        /// the collection unchanged.
        /// </summary>
        private void LoadFile(String _file, MultiLineTextBox _EditBox)
        {
            Dictionary<char, bool> lookup = new Dictionary<char, bool>();
            String Text = "";

            FileSystem.ReadText(_file, (_result, _userData) =>
            {
                Text = _result as string;

                AddTextSequence(Text, lookup, _EditBox);

                return;
            },
            (_result, _message, _userData) =>
            {

                return;
            }, 0 , null, _file);
        }

        /// <summary>
        /// Does nothing unless both boxes parse as integers and start is not greater than end. For
        /// example, start 65 and end 64 is ignored, and the previous collection stays.
        /// </summary>
        private void AddValueRange(MultiLineTextBox _EditBox, NumericTextBox _StartRange, NumericTextBox _EndRange)
        {
            int start;
            int end;

            bool result1 = int.TryParse(_StartRange.Text, out start);
            bool result2 = int.TryParse(_EndRange.Text, out end);

            if ((result1 == false) || (result2 == false))
                return;

            if (start > end)
                return;

            SetRange(start, end, _EditBox, _StartRange, _EndRange);
        }

        /// <summary>
        /// Opens the character range dialog. The locals closing and CopyRange are captured by this
        /// dialog's handlers and shared between them. The collected characters reach the font only
        /// when the add button closes the dialog.
        /// </summary>
        private void CreateRangeDialog() {
            if (RangeOpen == true) {
                return;
            }
            RangeOpen = true;

            bool closing = false;
            bool CopyRange = false;

            // Open the layout and store the references.
            List<IGadget> layout = m_ide.WindowManager.CreateLayout("fonteditor_range");
            m_FontRangeEditor = layout[0] as Window;

            m_RangeEditBox = m_FontRangeEditor.FindGadget<MultiLineTextBox>("fontrange_font_textbox");

            // Called again now that m_RangeEditBox exists, so the dialog's text uses the edited
            // font.
            UpdateFont();

            Button NormalOnly = m_FontRangeEditor.FindGadget<Button>("fontrange_normal_button");
            Button DigitsOnly = m_FontRangeEditor.FindGadget<Button>("fontrange_digits_button");
            Button ASCIIOnly = m_FontRangeEditor.FindGadget<Button>("fontrange_ascii_button");
            Button LettersOnly = m_FontRangeEditor.FindGadget<Button>("fontrange_letters_button");

            Button FromCode = m_FontRangeEditor.FindGadget<Button>("fontrange_fromcode_button");
            Button FromFile = m_FontRangeEditor.FindGadget<Button>("fontrange_fromfile_button");

            NumericTextBox StartRange = m_FontRangeEditor.FindGadget<NumericTextBox>("fontrange_start_range");
            NumericTextBox EndRange = m_FontRangeEditor.FindGadget<NumericTextBox>("fontrange_end_range");
            Button AddRange = m_FontRangeEditor.FindGadget<Button>("fontrange_add_range");

            // The handler is subscribed and the string seeded from the layout's initial text
            // before any preset button can be used.
            m_RangeEditBox.OnTextChanged.DoEveryTime(OnRangeTextChanged);
            m_rangeString = m_RangeEditBox.Text;

            // Each preset replaces the collected characters rather than adding to them.
            NormalOnly.OnButtonClick.DoEveryTime(() =>
            {
                this.SetRange(32, 127, m_RangeEditBox, StartRange, EndRange);
            });
            DigitsOnly.OnButtonClick.DoEveryTime(() =>
            {
                this.SetRange(48, 57, m_RangeEditBox, StartRange, EndRange);
            });
            ASCIIOnly.OnButtonClick.DoEveryTime(() =>
            {
                this.SetRange(32, 255, m_RangeEditBox, StartRange, EndRange);
            });
            // Collects the 26 upper-case and 26 lower-case letters. The boxes show 65 and 122,
            // while the string itself leaves out codes 91 to 96.
            LettersOnly.OnButtonClick.DoEveryTime(() =>
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 65; i <= 90; ++i)
                    builder.Append((char)i);

                for (int i = 97; i <= 122; ++i)
                    builder.Append((char)i);

                m_rangeString = builder.ToString();

                SetRangeText(m_rangeString);
                StartRange.Text = "65";
                EndRange.Text = "122";
            });


            // The box is cleared first, and the scan runs only when the project has script files.
            FromCode.OnButtonClick.DoEveryTime(() =>
            {
                m_RangeEditBox.Text = "";
                List<String> files = ResourcesHelper.GetProjectScriptFiles();
                if (files.Count != 0)
                    ScanFiles(files, m_RangeEditBox);
            });

            FromFile.OnButtonClick.DoEveryTime(() =>
            {
                GMFontAdapter.BrowseFromFile(m_FontRangeEditor, (_file) =>
                {
                    m_RangeEditBox.Text = "";
                    LoadFile(_file, m_RangeEditBox);
                });
            });


            StartRange.OnInputComplete.DoEveryTime((_value) =>
            {
                AddValueRange(m_RangeEditBox, StartRange, EndRange);
            });

            EndRange.OnInputComplete.DoEveryTime((_value) =>
            {
                AddValueRange(m_RangeEditBox, StartRange, EndRange);
            });

            // Marks the collection to be applied, then closes. The closing flag stops a second
            // click from closing again.
            AddRange.OnButtonClick.DoEveryTime(() =>
            {
                if (closing)
                    return;

                closing = true;
                CopyRange = true;
                m_FontRangeEditor.Close(eWindowCloseReason.Cancel);
            });


            // Every close, including closing the window directly, sets closing. CopyRange stays
            // false unless the add button was used, so those closes discard the collection.
            m_FontRangeEditor.OnCloseBegin.DoEveryTime((OnCloseDelegate)(() =>
            {
                closing = true;
                m_NewRangeDialogOpen = false;
            }));

            // Applying replaces Font.ranges, as one undoable step, with the merge of the existing
            // ranges and the collected characters. MonitorFontProperties rebuilds the grid when
            // the font reports the "ranges" change. Focus then returns to the main editor.
            m_FontRangeEditor.OnCloseComplete.DoEveryTime((OnCloseDelegate)(() => 
            {
                if (CopyRange == true)
                {
                    if(string.IsNullOrEmpty(m_rangeString) == false)
                    {
                        List<FontRange> rangeList = CreateRanges(m_rangeString);

                        UndoManager.DoUndoableAction("Font range updated", Font, () =>
                        {
                            if (Font != null)
                            {
                                Font.ranges = rangeList.ToResourceList();
                            }
                        }, null);
                    }
                   
                }  

                RangeOpen = false;
                m_ide.WindowManager.SetFocus(m_FontEditor, true, false, false);
                m_ide.WindowManager.PanToGadget(m_FontEditor);
            }));

            // Chains the dialog to the editor window before focusing it.
            m_ide.WindowManager.AddChainLink(m_FontEditor, m_FontRangeEditor);
            m_ide.WindowManager.SetFocus(m_FontRangeEditor, true, false, false);
            m_ide.WindowManager.PanToGadget(m_FontRangeEditor);
        }
      
        /// <summary>
        /// Rebuilds the range grid from Font.ranges. Each range gets a bounds label and a sample
        /// label, and a click on either cell highlights that row. The selection is reset to -1
        /// because the row numbers may now point at different ranges.
        /// </summary>
        private void BuildRanges()
        {
            if(Font.ranges == null) {
                return;
            }

            // Remove entries for Range rows: keep the header row.
            int range = m_RangesGrid.GridRowLayout.Length - 1;
            // The row count is taken before the loop, and row 1 is removed repeatedly, so every
            // row except the header at 0 goes.
            for (int i = 0; i < range; i++)
            {
                m_RangesGrid.RemoveRow(1);
            }

            // Start at row 1: not the header
            int rowNumber = 1;

            RangeList = new List<Label>();
            CharList = new List<Label>();

            m_CurrentRow = -1;

            foreach (FontRange R in Font.ranges)
            {
                // Build each grid row
                m_RangesGrid.InsertRow(rowNumber, new GridLayout(0, eGridLayoutMode.GridAutosize));

                // Column 0 --> Start .. End
                Label L1 = new Label(R.lower.ToString() + "..." + R.upper.ToString());
                L1.Tag = rowNumber;
                RangeList.Add(L1);

                // Update frequently used settings
                L1.MarginRight = GUIMeasurement.DpiPixels(5.0f);
                L1.Left = GUIMeasurement.NativePixels(0);

                m_RangesGrid.AddChildGadget(L1, rowNumber, 0, 1, 1);

                // Build the string, truncating if it's too long
                string sample_text = "";

                // The loop below is inclusive, so a row shows up to MAX_RANGE_LENGTH + 1
                // characters. Range 32..127 gives MaxEnd 95 and 96 characters with no note. Range
                // 0..1000 gives MaxEnd 512, stops at code 512 and appends the note.
                int MaxEnd = Math.Min(R.upper - R.lower, MAX_RANGE_LENGTH);
                int End = R.lower + MaxEnd;


                for (int i = R.lower; i <= End; i++) {

                    string charString = ((char)i).ToString();
                    sample_text = sample_text + charString;
                }

                if (MaxEnd == MAX_RANGE_LENGTH) {

                    sample_text = sample_text + " " + Language.GetString("fonteditor_toomanyglyphs");
                }

                Label L2 = new Label(sample_text);
                L2.Tag = rowNumber;
                L2.Left = GUIMeasurement.NativePixels(0);

                L2.SetFont(Font.fontName, L2.Font.RequestedSize, eAntiAliasMode.None, 0, Font.styleName);
                CharList.Add(L2);

                // Both cells react to clicks. Each handler captures L1, whose Tag holds the row
                // number that HighlightRangeRow reads.
                m_RangesGrid[0, rowNumber].GUIFlags |= eGUIFlags.GF_MouseInput;
                m_RangesGrid[0, rowNumber].OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    HighlightRangeRow(m_RangesGrid, L1);
                });

                m_RangesGrid[1, rowNumber].GUIFlags |= eGUIFlags.GF_MouseInput;
                m_RangesGrid[1, rowNumber].OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    HighlightRangeRow(m_RangesGrid, L1);
                });

                m_RangesGrid.AddChildGadget(L2, rowNumber, 1, 1, 1);

                rowNumber++;
            }

            UpdateFont();
        }

        /// <summary>
        /// Merges the font's existing ranges with the characters of _text_to_add, sorts the codes
        /// and splits them into contiguous runs. Example: an existing range 48..57 plus "ABCZ"
        /// gives the codes 48..57, 65, 66, 67 and 90, and so the ranges 48..57, 65..67 and 90..90.
        /// Characters that are already covered are not added twice.
        /// </summary>
        private List<FontRange> CreateRanges(String _text_to_add)
        {
            Dictionary<char, bool> lookup = new Dictionary<char, bool>(4096);

            foreach(var range in Font.ranges) {

                for (int i = range.lower; i <= range.upper; ++i)
                {
                    lookup.Add((char)i, true);
                }
            }

            foreach (char letter in _text_to_add)
            {
                bool dummy;
                if(lookup.TryGetValue(letter, out dummy)) {
                    continue;
                }

                lookup.Add(letter, true);
            }

            // Dictionary order is not sorted, so the keys are copied into a list and sorted before
            // grouping.
            List<int> letters = new List<int>(lookup.Count);
            foreach(var letter in lookup) {

                letters.Add(letter.Key);
            }
            letters.Sort();

            List<FontRange> ranges = new List<FontRange>();

            int start = -1;
            int current = -1;

            foreach (int letter in letters)
            {
                if (start == -1)
                {
                    start = letter;
                    current = letter;
                }
                else
                {
                    // A gap ends the current run. A code that follows the previous one directly
                    // extends it.
                    if (current != (letter - 1))
                    {
                        ranges.Add(new FontRange(start, current));
                        start = letter;
                    }
                }

                current = letter;
            }
            // After the loop, current holds the last code, so the run that is still open is closed
            // here.
            if (current == letters[letters.Count - 1])
            {
                ranges.Add(new FontRange(start, current));
            }

            return ranges;
        }

        #endregion

        #region Range Editor

        /// <summary>
        /// Highlights the given range row in the given grid.
        /// </summary>
        /// <param name="m_RangesGrid">The grid which contains the font ranges</param>
        /// <param name="l">The specific range to highlight in the given grid</param>
        private void HighlightRangeRow(Grid m_RangesGrid, Label l)
        {
            // Clears the colour of both cells in every range row, then colours only the clicked
            // row. m_CurrentRow is set from the label's Tag for DeleteFontRange.
            for (int i = 1; i <= Font.ranges.Count; i++)
            {
                m_RangesGrid[0, i].ContentColour = new Colour(0, 0, 0, 0);
                m_RangesGrid[1, i].ContentColour = new Colour(0, 0, 0, 0);
            }
            m_CurrentRow = (int)l.Tag;
            m_RangesGrid[0, m_CurrentRow].ContentColour = FontEditorColours.SelectedRangeColour;
            m_RangesGrid[1, m_CurrentRow].ContentColour = FontEditorColours.SelectedRangeColour;
        }

        #endregion
        
        #region IPlugin Implementation
        /// <summary>
        /// Params[0] decides the route: an XmlNode restores a saved layout, a FontBookmark reopens
        /// a bookmark, and anything else is read as a list of font resources. With null Params
        /// nothing is opened.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            if (_ide.Params != null)
            {
                // The map may have been set to null by Unload, so it is created again for a later
                // open.
                if (OpenFontEditors == null)
                {
                    OpenFontEditors = new Dictionary<GMFont, FontEditor>();
                }

                if (_ide.Params[0] is XmlNode)
                {
                    LoadProjectLayout(_ide.Params[0] as XmlNode);
                }
                else if (_ide.Params[0] is FontBookmark)
                {
                    GetBookmark(_ide.Params[0] as FontBookmark);
                }
                else
                {
                    // Fonts that are already open are only focused. The others are collected to be
                    // opened.
                    IReadOnlyList<ResourceBase> idsToOpen = _ide.Params[0] as IReadOnlyList<ResourceBase>;
                    List<GMFont> fontsToOpen = new List<GMFont>();

                    foreach (GMFont fontId in idsToOpen)
                    {
                        FontEditor fontEditor;
                        if(OpenFontEditors.TryGetValue(fontId, out fontEditor)) 
                        {
                            m_ide.WindowManager.SetFocus(fontEditor.m_FontEditor, true, false, false);
                            m_ide.WindowManager.PanToGadget(fontEditor.m_FontEditor);
                        }
                        else
                        {
                            fontsToOpen.Add(fontId);
                        }
                    }

                    // Every requested font already had an editor, so this instance has nothing to
                    // host.
                    if (fontsToOpen.Count == 0)
                    {
                        // Cleanup if we were a middle-mouse click.
                        // We didn't create a new resource editor, so we are not required anymore.
                        PluginManager.ResourceEditorManager.DeactivateModule(typeof(FontEditor), this);
                        return;
                    }

                    // The target workspace is the optional third parameter, falling back to the
                    // current workspace.
                    TabItem workspaceTab = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;
                    if (workspaceTab == null)
                    {
                        workspaceTab = m_ide.WindowManager.CurrentWorkspace;
                    }

                    // This instance takes the first font. Each other font is sent through the open
                    // command to a new editor instance in the same workspace. Example: three fonts
                    // with one already open means one editor opened here and one through the
                    // command.
                    InitFontEditor(fontsToOpen[0], workspaceTab);
                    // if there are multiples then create more with the same default parameters
                    for (int idx = 1; idx < fontsToOpen.Count; ++idx)
                    {
                        Command.execute("open_font_editor", new List<GMFont>() { fontsToOpen[idx] }, null, workspaceTab);
                    }
                }
            }
        }
        /// <summary>
        /// Builds and wires the editor window for one font and returns it. Registering in
        /// OpenFontEditors comes first, because Dictionary.Add throws if the font is already there.
        /// Most gadget lookups below are used without null checks, so the layout has to supply
        /// them.
        /// </summary>
        private Window InitFontEditor(GMFont _id, TabItem _workspaceTab, WorkspaceChainInfo _chainInfo = null)
        {
            Font = _id;
            OpenFontEditors.Add(Font, this);
            m_FontRangeEditor = null;


            List<IGadget> layout = m_ide.WindowManager.CreateLayout("font_editor");
            m_FontEditor = layout[0] as Window;

            //Register FG for layout restore
            ProjectLayout.RegisterForSave(m_FontEditor, this, SaveProjectLayout, OpenCommand);

            Command.execute("register_bookmark_type", this, "open_font_editor");
            // Attaches existing bookmarks whose font is this font to the new window.
            BookmarkManager?.ApplyActiveBookmarks<FontBookmark>(m_FontEditor, bm => (((FontBookmark)bm)._fontId) == Font);
            m_FontEditor.WindowTitleBar.LocalisationArguments = new string[]{ Font.name};

            FontEditorColours = new FontRangeColour();

            m_EditBox = m_FontEditor.FindGadget<MultiLineTextBox>("font_editbox");
            
            // The sample box is pinned to unit scale, the same DPI UpdateErrorLabel checks for
            // replacement glyphs.
            m_EditBox.StyleConfig.DPIOverride = Graphics.Dpi.UnitScale;
            m_FontList = m_FontEditor.FindGadget<ComboBox>("font_list");
            m_imagePreview = m_FontEditor.FindGadget<Image>("image_preview");
            if(m_imagePreview != null) {

                // We initially want to show the typeface sample, which uses the textbox instead of the preview image.
                m_imagePreview.RequestDisabled = true;
            }

            m_RangesGrid = m_FontEditor.FindGadget<Grid>("font_ranges");
            m_delrange = m_FontEditor.FindGadget<Button>("font_del_range");
            
            NumericTextBox m_FontSize = m_FontEditor.FindGadget<NumericTextBox>("font_size");

            m_addrange = m_FontEditor.FindGadget<Button>("font_add_range");
            m_regenerate = m_FontEditor.FindGadget<Button>("font_regenerate");
            m_regenTimeStamp = m_FontEditor.FindGadget<GUIBase>("img_regenstamp");

            m_fontStyleName = m_FontEditor.FindGadget<ComboBox>("font_style");
            m_fontStyleName.OnSelectionChange.DoEveryTime(FontStyleNameChanged);

            m_comboTextureGroups = m_FontEditor.FindGadget<ComboBox>("combo_texturegroup");

            m_glyphError = m_FontEditor.FindGadget<Label>("label_glypherror");
            m_labelTextureSize = m_FontEditor.FindGadget<Label>("label_texsize");

            m_noPreviewLabel = m_FontEditor.FindGadget<Label>("label_no_preview");
            // Hidden until UpdatePreviewTexture finds no texture file.
            m_noPreviewLabel.RequestDisabled = true;

            Button OptionsButton = m_FontEditor.FindGadget<Button>("font_options");
            if(OptionsButton != null)
            {
                OptionsButton.OnButtonClick.DoEveryTime(OpenAdvancedOptions);
            }

            if(m_labelTextureSize != null) {

                m_labelTextureSize.RequestDisabled = true;
                m_labelTextureSize.LocalisationArguments = new[]{ "0", "0"};
            }

            if(m_glyphError != null) {

                m_glyphError.RequestDisabled = true;
            }

            if (m_comboTextureGroups != null)
            {
                UpdateTextureGroups();
                // Removing before adding keeps the handler subscribed once.
                m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected); // prevent multiple subscribes
                m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
            }

            m_includeTTF = m_FontEditor.FindGadget<CheckBox>("checkbox_includettf");
            m_ttfPath = m_FontEditor.FindGadget<Label>("label_ttfpath"); 
            m_includeTTF.OnUpdated.DoEveryTime(IncludeTTFClicked);
            SetIncludedFontLabel();

m_enablesdf = m_FontEditor.FindGadget<CheckBox>("checkbox_enablesdf");
m_enablesdf.OnUpdated.DoEveryTime(EnableSDFClicked);

            RadioGroup radioSampleOrPreview = m_FontEditor.FindGadget<RadioGroup>("radiogroup_sample_preview");
            m_radioSample = radioSampleOrPreview.FindGadget<RadioButton>("radio_sample");
            m_radioPreview = radioSampleOrPreview.FindGadget<RadioButton>("radio_texture");

            radioSampleOrPreview.OnValueChanged.DoEveryTime((_value) =>
                {
                    UpdatePreviewStateFromRadio();
                });

            m_radioAA = m_FontEditor.FindGadget<RadioGroup>("radiogroup_aa_toggle");
            // The radio values are "0" for no antialiasing and "1" for any other mode, matching
            // what UpdateAAGroup writes back.
            m_radioAA.ValueFromString(Font.AntiAlias == eAntiAliasMode.None ? "0" : "1");
            m_radioAA.OnValueChanged.DoEveryTime(UpdateAAGroup);

            // Binds the window's gadgets to the font model.
            m_FontEditor.BindModelObject(Font);
            // Property changes on the font now reach MonitorFontProperties by property name.
            // ClosePlugin stops this watch.
            Font.StartWatchingForChange(MonitorFontProperties);
            // Deleting the font closes its editor.
            Font.OnDeleted += FontDeleted;
            UpdateFontList();

            m_FontList.OnSelectionChange.DoEveryTime(FontSelectionEvent);

            // The grid is filled before the add and delete buttons are wired.
            BuildRanges();
            m_NewRangeDialogOpen = false;
            m_addrange.OnButtonClick.DoEveryTime(() =>
            {
                if (m_NewRangeDialogOpen == true) {
                    return;
                }
                CreateRangeDialog();
            });

            m_delrange.OnButtonClick.DoEveryTime(this.DeleteFontRange);
                
            // Both a close and a destruction of the window lead to ClosePlugin. ClosePlugin
            // unsubscribes the destroyed handler, so a normal close does not run it twice.
            m_FontEditor.OnCloseBegin.DoEveryTime(ClosePlugin);
            m_FontEditor.OnDestroyed.DoEveryTime(OnEditorDestroyed);

            if (m_regenTimeStamp != null)
            {
                m_regenTimeStamp.ToolTipLocalisationArguments = new[]{"N/A"};
                UpdateTextureTimestamp(m_regenTimeStamp);
            }
            if (m_regenerate != null) 
            {
                // Regeneration is offered only when the font can generate a bitmap.
                m_regenerate.Deactivated = !Font.canGenerateBitmap;
                m_regenerate.OnButtonClick.DoEveryTime(RegenerateFontTexture);
            }

            // Link it on to our browser
            m_ide.WindowManager.AddChainRoot(m_FontEditor, _workspaceTab);
            m_ide.WindowManager.SetFocus(m_FontEditor, true, false, false);
            m_ide.WindowManager.PanToGadget(m_FontEditor);

            // When the editor is restored from a saved layout, its workspace chain is rebuilt from
            // the saved chain info.
            if (_chainInfo != null) {
                m_ide.WindowManager.FindParentChain(m_FontEditor).RestoreWorkspaceChainInfo(_chainInfo);
            }

            // Fills the style combo for the current family and selects the font's style.
            UpdateFontStyles(Font.fontName);

            // Gadgets that are switched off together when the font cannot generate a bitmap.
            m_toggleInputGadgets = new List<GUIBase>() {
                m_EditBox,
                m_RangesGrid,
                m_delrange,
                m_addrange,
                m_fontStyleName,
                m_radioAA,
                m_FontSize,
                m_regenerate,
                OptionsButton
            };
            m_legacyPanel = m_FontEditor.FindGadget("panel_legacy");

            // Legacy fonts show a panel whose upgrade button asks for confirmation. On Yes, the
            // font file and the texture are copied to backup names, and then maintainGms1Font is
            // cleared. The "maintainGms1Font" case in MonitorFontProperties handles that change.
            if(Font.maintainGms1Font) {

                ToggleLegacyMode(true);
                Button btn = m_legacyPanel.FindGadget<Button>("btn_upgrade");

                if (btn == null)
                {
                    YYDebug.MissingLayout("FontEditor_MaintainGMS1Font", "InitFontEditor");
                }
                else
                {
                    btn.OnButtonClick.DoEveryTime(() =>
                    {
                        // Any earlier confirmation dialog is destroyed, so only one is open at a
                        // time.
                        if (m_upgradeFontDialog != null && !m_upgradeFontDialog.Destroyed)
                        {
                            m_upgradeFontDialog.Destroy();
                        }

                        m_upgradeFontDialog = ConfirmDialog.ShowDialog("YesNoDialog", (_result) =>
                        {
                            if (_result == ConfirmDialog.eResult.Yes)
                            {
                                // Back up the legacy font files before upgrading
                                string fontPath = RalvoVel.Combine(ProjectManager.CurrentProjectDir, Font.GetHostedFilePath());
                                string texturePath = Font.GetFullFontTexturePath();
                                string fontBackup = GMFont.GetGMS1FontBackupFilename(fontPath);
                                string textureBackup = GMFont.GetGMS1FontBackupFilename(texturePath);
                                // Old backups are deleted first, so the copies do not target
                                // existing files.
                                FileIO.DeleteFile(fontBackup);
                                FileIO.DeleteFile(textureBackup);
                                FileIO.CopyFile(fontPath, fontBackup);
                                FileIO.CopyFile(texturePath, textureBackup);
                                Font.maintainGms1Font = false;
                            }
                        }, "fonteditor_upgradefont_message", "fonteditor_upgradefont_title", "machine.Font Editor.UpgradeFontDialog", true, -1, null, false, null);
                    });
                }
            } else {
                ToggleLegacyMode(false);
            }

            // Texture group lists follow added or removed resources and configuration changes.
            // ClosePlugin removes these handlers again from ProjectManager.Current.
            var project = Font.project;
            project.OnResourceAdded += Proj_OnResourceAddedRemoved;
            project.OnResourceRemoved += Proj_OnResourceAddedRemoved;
            project.OnActiveConfigChanged += Project_OnActiveConfigChanged;
            
            // Save events drive the preview refresh after a save. System font changes refresh the
            // whole editor state.
            IDE.OnProjectSaving.DoEveryTime(ProjectBeginSave);
            IDE.OnProjectSaved.DoEveryTime(ProjectSaved);
            IDE.OnSystemFontsUpdated.DoEveryTime(OnSystemFontsUpdated);
      
          

            // Final sync once every gadget is wired. The shortcuts are registered last and stored
            // for removal.
            UpdatePreviewRadioButtons();
            UpdateErrorLabel();
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
            this.m_shortcuts = AddShortcuts();
            return m_FontEditor;
        }

        /// <summary>
        /// Asks for the texture to be regenerated by saving the font. The button is disabled until
        /// the save finishes, and the result is reported on the desktop that was active when the
        /// request started.
        /// </summary>
        private void RegenerateFontTexture()
        {
            if (Font == null)
            {
                return;
            }

            m_regenerate.Deactivated = true;

            // Setting false and then true makes the property change even if it was already true.
            Font.regenerateBitmap = false;
            Font.regenerateBitmap = true;

            int desktop = WindowManager.CurrentDesktopID;

            // The regeneration time is captured before saving. The callback compares against it,
            // and an unchanged time means nothing was regenerated, which is reported as a failure
            // even if the save succeeded.
            DateTime currRegenTime = Font.adapter<GMFontAdapter>().LastFontTexRegenTime;
            // The local copy stays valid if ClosePlugin sets Font to null while the save is
            // running.
            GMFont font = Font;

            IDE.SaveSelectedResources(new List<ResourceBase> { Font }, (_success, _serialiseException) =>
            {
                // Did we regenerate anything?
                if (font.adapter<GMFontAdapter>().LastFontTexRegenTime == currRegenTime)
                {
                    _success = false;
                }

                // The button and timestamp are updated only if the editor is still open, since
                // closing sets Font to null.
                if (Font != null)
                {
                    m_regenerate.Deactivated = false;
                    UpdateTextureTimestamp(m_regenTimeStamp);
                }

                // Inform the user about what has happened
                TextureHelper.ShowRegeneratedFontTextureMessage
                (
                    _success,
                    desktop,
                    1,
                    0,
                    0,
                    "machine.Font Editor.SuccessRegenerateDialog",
                    "machine.Font Editor.FailureRegenerateDialog"
                );
            });
        }




        /// <summary>
        /// Only added or removed texture groups change the combo contents.
        /// </summary>
        private void Proj_OnResourceAddedRemoved(ResourceBase _id)
        {
            if (_id is GMTextureGroup)
                UpdateTextureGroups();
        }

        private void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        private void OnSystemFontsUpdated()
        {
            UpdateTotalFontEditorState();
        }

        /// <summary>
        /// Refreshes everything that depends on which fonts are installed: the error label, input
        /// availability, the family list and the preview choice.
        /// </summary>
        private void UpdateTotalFontEditorState()
        {
            UpdateErrorLabel();
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
            UpdateFontList();
            UpdatePreviewRadioButtons();
        }




        /// <summary>
        /// Opens the advanced options window, or focuses the one that is already open. Each combo
        /// is filled from its enum with help keys built as a prefix plus the enum name, and the
        /// window is then bound to the font so the combos edit its properties.
        /// </summary>
        private void OpenAdvancedOptions()
        {
            if(m_optionsWindow != null) {

                m_ide.WindowManager.SetFocus(m_optionsWindow, true, false, false);
                m_ide.WindowManager.PanToGadget(m_optionsWindow);
                return;
            }

            IList<IGadget> gadgets = m_ide.WindowManager.CreateLayout("font_editor_options");

            if(gadgets == null || gadgets.Count != 1) {

                YYDebug.MissingLayout("font_editor_options", "OpenAdvancedOptions");
                return;
            }

            m_optionsWindow = gadgets[0] as Window;
            if (m_optionsWindow == null)
            {
                YYDebug.MissingLayout("font_editor_options", "OpenAdvancedOptions");
                return;
            }

            //  Remove window once destroyed
            m_optionsWindow.OnDestroyed.DoEveryTime(_a => {

                m_optionsWindow = null;
            });

            ComboBox hintingCombo = m_optionsWindow.FindGadget<ComboBox>("combo_hinting");
            if (hintingCombo != null) {

                var names = Enum.GetNames(typeof(eFontHinting));
                var helpKeys = new string[names.Length];
                for (int i = 0; i < helpKeys.Length; ++i)
                {
                    helpKeys[i] = "Help_eFontHinting_" + names[i];
                }
                hintingCombo.AddEnumListWithHelp(typeof(eFontHinting), helpKeys);
            }

            ComboBox glyphOpCombo = m_optionsWindow.FindGadget<ComboBox>("combo_glyphops");
            if(glyphOpCombo != null) {

                // Multi-select flag combo. An empty selection stands for the enum's default value,
                // shown with the "Default" label.
                glyphOpCombo.IsFlagMode = true;
                glyphOpCombo.FlagModeEmptySelectionValue = default(eGlyphOperations).ToString();
                glyphOpCombo.FlagModeNoneSelectedLabel = "ListBoxEnum_eGlyphOperations_Default";

                var names = Enum.GetNames(typeof(eGlyphOperations));

                // Starts at index 1, so the first enum name never gets a checkbox. "Warping" is
                // also left out.
                for (int i = 1; i < names.Length; ++i) {

                    if (names[i] == "Warping") continue;
                    
                    string KeyHelp = "Help_eGlyphOperations_" + names[i];
                    glyphOpCombo.AddItem(ListBox.CreateListItemWithHelp(
                        names[i], KeyHelp, true, ComboBox.MakeEnumCheckBoxItem(typeof(eGlyphOperations), names[i])));
                }
            }

            ComboBox interpreterCombo = m_optionsWindow.FindGadget<ComboBox>("combo_interpreter");
            if(interpreterCombo != null) {

                var names = Enum.GetNames(typeof(eFontInterpreter));
                var helpKeys = new string[names.Length];
                for (int i = 0; i < helpKeys.Length; ++i)
                {
                    helpKeys[i] = "Help_eFontInterpreter_" + names[i];
                }
                interpreterCombo.AddEnumListWithHelp(typeof(eFontInterpreter), helpKeys);
            }

            ComboBox rasterConvCombo = m_optionsWindow.FindGadget<ComboBox>("combo_conversion");
            if(rasterConvCombo != null) {

                var names = Enum.GetNames(typeof(eFixedPointRounding));
                var helpKeys = new string[names.Length];
                for (int i = 0; i < helpKeys.Length; ++i)
                {
                    helpKeys[i] = "Help_eFixedPointRounding_" + names[i];
                }
                rasterConvCombo.AddEnumListWithHelp(typeof(eFixedPointRounding), helpKeys);
            }

            ComboBox kerningCombo = m_optionsWindow.FindGadget<ComboBox>("combo_kerning");
            if(kerningCombo != null) {

                kerningCombo.SelectionListBox.AddEnumList(typeof(eApplyKerning));
            }

            m_optionsWindow.BindModelObject(Font);
            m_ide.WindowManager.AddChainLink(m_FontEditor, m_optionsWindow);
            m_ide.WindowManager.SetFocus(m_optionsWindow, true, false, false);
            m_ide.WindowManager.PanToGadget(m_optionsWindow);
        }

        /// <summary>
        /// Helper to find, or add, a Label representing a Font which is not currently
        /// available on the system. These entries are kept at index 0 in the list as
        /// they are node not part of the sorted range.
        /// </summary>
        /// <param name="_fontName">The Font name to find.</param>
        /// <returns></returns>
        private Label AddOrGetMissingFontEntry(string _fontName)
        {
            Label l = m_FontList.SelectionListBox.Items.FirstOrDefault(li => li.Tag as string == _fontName) as Label;
            if (l != null) {

                return l;
            }

            l = new Label() { LocalisationCaption = "fonteditor_fontnotavailable_listbox", LocalisationArguments = new string[] { _fontName }, Tag = _fontName };
            m_FontList.SelectionListBox.AddListItem(l, 0);

            return l;
        }

        /// <summary>
        /// Legacy on: regeneration is switched off, the family list is locked and the legacy panel
        /// is shown. Legacy off: regenerateBitmap takes the panel's hidden state from before the
        /// update, so it is false when coming out of legacy mode and true when the panel was
        /// already hidden. Then the panel is hidden.
        /// </summary>
        private void ToggleLegacyMode(bool _legacy) {
            
            if (m_legacyPanel == null) {

                return;
            }

            if (_legacy) {

                Font.regenerateBitmap = false;
                m_FontList.Deactivated = true;
            }
            else {

                Font.regenerateBitmap = m_legacyPanel.RequestDisabled;
                m_FontList.Deactivated = false;
            }

            m_legacyPanel.RequestDisabled = !_legacy;
        }

        /// <summary>
        /// Predicts before saving whether the save will write a new texture: the font is dirty, can
        /// generate a bitmap, and either regeneration was requested or no texture file exists. The
        /// check blocks on the existence test, and a true result stays until ProjectSaved clears
        /// it.
        /// </summary>
        private void ProjectBeginSave() {

            if (!m_fontGeneratedNewTexture) {

                bool fileExists = FileSystem.FileExists(Font.GetFullFontTexturePath()).wait() == FileError.FileSuccess;
                m_fontGeneratedNewTexture = Font.isDirty && Font.canGenerateBitmap && (Font.regenerateBitmap || !fileExists);
            }
        }

        /// <summary>
        /// The preview is refreshed only after a successful save that produced a texture or needs a
        /// forced reload, and only while the texture preview is shown and the font can generate
        /// one. The flag is cleared in every case.
        /// </summary>
        private void ProjectSaved(bool _success, Exception _serialiseException) {

            if ((m_fontGeneratedNewTexture || m_forceReloadPreview) && _success 
                && m_radioPreview.Selected && Font.canGenerateBitmap) {

                UpdatePreviewStateFromRadio();
            }

            m_fontGeneratedNewTexture = false;
        }

        /// <summary>
        /// Disallowing input also closes an open options window.
        /// </summary>
        private void ToggleFontEditorAllowInput(bool _allow)
        {
            // Cannot use non-supported fonts :)
            if (!_allow) {

                if (m_optionsWindow != null && !m_optionsWindow.Destroyed) {

                    m_optionsWindow.Close(eWindowCloseReason.Cancel);
                }
            } 
            
            if(m_toggleInputGadgets == null) {
                return;
            }

            foreach (GUIBase gadget in m_toggleInputGadgets) {

                gadget.Deactivated = !_allow;
            }
        }

        /// <summary>
        /// The tooltip shows the texture's local time in the user's culture with the "G" format, or
        /// "N/A" when no texture exists.
        /// </summary>
        private void UpdateTextureTimestamp(GUIBase regenTimestamp)
        {
            Font.adapter<GMFontAdapter>().GetFontTextureTimestamp(delegate( bool _exists, DateTime _timestamp )
            {
                if( _exists )
                {
                    regenTimestamp.ToolTipLocalisationArguments = new[]{ _timestamp.ToLocalTime().ToString( "G", IDE.CurrentUser.Culture ) };
                }
                else
                {
                    regenTimestamp.ToolTipLocalisationArguments = new[]{ "N/A" };
                }
            });
        }

        /// <summary>
        /// "0" maps to no antialiasing and any other value to high quality. The font is written
        /// only when the mode changes, inside one undoable step tied to this editor.
        /// </summary>
        private void UpdateAAGroup(string _value)
        {
            UndoManager.SetContext(this);
            UndoManager.DoUndoableAction("Update font AA", Font, () => {

                if(Font == null) {
                    return;
                }

                eAntiAliasMode newValue = _value == "0" ? eAntiAliasMode.None : eAntiAliasMode.eAntiAliasHighQuality;
                if(Font.AntiAlias != newValue) {

                    Font.AntiAlias = newValue;
                }
            }, null);
        }

        private void TextureGroupSelected(GUIBase _selection) {
            if(Font == null) {
                return;
            }

            UndoManager.DoUndoableAction("Changed font texture group", Font, () => {
                
                // The Tag holds the GMTextureGroup, set in CreateNewTextureGroupItem.
                Font.textureGroupId = (GMTextureGroup)_selection.Tag;
            });
        }

        private void GraphicsOptions_Changed( object _sender, string _propertyname )
        {
            if( _propertyname == "textureGroups" )
                UpdateTextureGroups();
        }

        private void OnConfigChanged( string _newCfg, string _oldCfg )
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// Refills the combo from the project's texture groups. The font's current group is shown
        /// with the selection handler removed, so the refill does not record an undoable change.
        /// </summary>
        private void UpdateTextureGroups()
        {
            if(Font == null) {
                return;
            }

            m_comboTextureGroups.SelectionListBox.RemoveAllListItems();

            // Refill list
            foreach( GMTextureGroup textureGroup in Font.project.TextureGroups )
            {
                GUIBase groupItem = CreateNewTextureGroupItem( textureGroup );
                m_comboTextureGroups.AddItem( groupItem );

                if( textureGroup == Font.textureGroupId )
                {
                    m_comboTextureGroups.OnSelectionChange.Remove( TextureGroupSelected );
                    m_comboTextureGroups.SetDisplayGadget( groupItem );
                    m_comboTextureGroups.OnSelectionChange.DoEveryTime( TextureGroupSelected );
                }
            }
        }

        /// <summary>
        /// Each entry uses the sprite editor's texture group item layout, bound to the group and
        /// tagged with it.
        /// </summary>
        private GUIBase CreateNewTextureGroupItem( GMTextureGroup _textureGroup )
        {
            var layouts = m_ide.WindowManager.CreateLayout( "SpriteEditor_TextureGroup_Item" );
            GUIBase item = (GUIBase)((IList<IGadget>)layouts)[0];
            item.BindModelObject( _textureGroup );
            item.Tag = _textureGroup;

            return item;
        }

        /// <summary>
        /// Lists the installed families in the order FontManager returns them. It then selects the
        /// font's family, or shows the "not available" entry for a missing one. An empty family
        /// name clears the style list.
        /// </summary>
        private void UpdateFontList()
        {
            m_FontList.SelectionListBox.RemoveAllListItems(true);

            int index = 0;
            foreach (string fontName in FontManager.GetFontFamilyNames()) {

                AddFontListItem(fontName, index++);
            }
            
            if (!string.IsNullOrEmpty(Font.fontName)) {
                
                if (FontManager.IsFontAvailable(Font.fontName)) {

                    m_FontList.SelectionListBox.SelectListItems(new List<string> { Font.fontName }, true);
                }
                else {

                    m_FontList.SetDisplayGadget(AddOrGetMissingFontEntry(Font.fontName));
                }
            
                UpdateFontStyles(Font.fontName);
            }
            else {

                m_fontStyleName.SelectionListBox.RemoveAllListItems();
            }
        }

        private void AddFontListItem(string _fontName, int _index = -1)
        {
            var label = new Label(_fontName);
            label.Tag = _fontName;
            label.VAlignment = eFontAlign.Middle;

            m_FontList.SelectionListBox.AddListItem(label, _index);
        }

        /// <summary>
        /// Unchecking is not handled here. Checking when the font already includes its file does
        /// nothing. Otherwise a file browser opens, and a null result (nothing included) unchecks
        /// the box.
        /// </summary>
        private void IncludeTTFClicked(bool _checked) {

            if (!_checked) {

                return;
            }
            
            // Check if we can include or not
            if (Font.includeTTF) {

                return;
            }

            // Open up a browser
            // In the event we cannot include the font, the property will not be modified
            Font.adapter<GMFontAdapter>().BrowseIncludeTTF(_result => {
                
                if(_result == null) {
                    m_includeTTF.Checked = false;
                }
            });
        }


/// <summary>
/// Checking disables the box while the command makes sure the required package is referenced.
/// usesSDF takes the command's immediate return value and is set again to the referenced state when
/// the callback runs, which also enables the box again. Unchecking just turns SDF off.
/// </summary>
void EnableSDFClicked(bool _checked) {
if ( _checked ) 
{
m_enablesdf.Deactivated = true;
bool done = (bool)Command.execute( "ensure_prefab_referenced", 
new List<string>() { "io.gamemaker.sdfshaders-1.0.0", }, 
new Action<bool, bool>((_wasInstalled, _wasReferenced) => 
            { 
Font.usesSDF = _wasReferenced;
m_enablesdf.Deactivated = false;
}));
Font.usesSDF = done;
}
else {
Font.usesSDF = false;
}
}


        private void OnConfigChanging( string _newcfg, string _oldcfg )
        {
        }

        /// <summary>
        /// Refill events and fonts that are not installed are ignored. Outside an undo action the
        /// style change is recorded as its own undoable step. During undo or redo the property is
        /// set directly.
        /// </summary>
        private void FontStyleNameChanged(GUIBase _selectedGadget) {

            if (m_ignoreStyleChanged) {
                return;
            }

            if (!string.IsNullOrEmpty(Font.fontName) && !FontManager.IsFontAvailable(Font.fontName)) {

                return;
            }

            //...........................................................
            // Ew, icky but needed to appease the crash gods 
            //...........................................................
            // I don't know exactly what's going on but we keep getting 
            // ACCESS_VIOLATION_ERRORS when deactivating the 
            // FontStyle ComboBox.  To get round this for now we make
            // sure that we're not in the middle of an Undo/Redo.

            if (UndoManager.CurrentAction == null) {

                UndoManager.DoUndoableAction("Changed font style name", Font, () => {

                    Font.styleName = ((Label)_selectedGadget).Caption;
                }, this);
            }
            else {

                Font.styleName = ((Label)_selectedGadget).Caption;
            }
        }

        private void OnEditorDestroyed(GUIBase _sender){
            
            ClosePlugin();
        }
        /// <summary>
        /// Reverses what InitFontEditor set up: handlers, the registry entry, the font watch, the
        /// module activation and the shortcuts. A later call finds Font and m_FontEditor null and
        /// skips those parts.
        /// </summary>
        private void ClosePlugin()
        {
            if (m_FontEditor != null)
            {
                m_FontEditor.OnDestroyed.Remove(OnEditorDestroyed);
            }

            if (m_upgradeFontDialog != null && !m_upgradeFontDialog.Destroyed)
            {
                m_upgradeFontDialog.Destroy();
            }

            
            IDE.OnProjectSaving.Remove(ProjectBeginSave);
            IDE.OnProjectSaved.Remove(ProjectSaved);
            IDE.OnSystemFontsUpdated.Remove(OnSystemFontsUpdated);
            
            GMProject currentProject = ProjectManager.Current;
            if (currentProject != null)
            {
                currentProject.OnResourceAdded -= Proj_OnResourceAddedRemoved;
                currentProject.OnResourceRemoved -= Proj_OnResourceAddedRemoved;
                currentProject.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }
            
            if (Font != null)
            {
                // Removed from the registry while Font still holds the key.
                OpenFontEditors.Remove(Font);
                Font.StopWatchingForChange(MonitorFontProperties);
                // No longer need to check for deletion once it has been closed
                Font = null;
            }
            
            m_FontEditor = null;
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(FontEditor), this);
            RemoveShortcuts(this.m_shortcuts);
            this.m_shortcuts = null;
        }
        /// <summary>
        /// If a range is selected, delete it as an undoable action.
        /// </summary>
        private void DeleteFontRange()
        {
            if (m_CurrentRow < 0)
            {
                return;
            }

            UndoManager.DoUndoableAction("Delete font range", Font, () => {

                ResourceList<FontRange> rangeList = Font.ranges;
                //  Grid row 0 is the header, so range rows start at 1
                rangeList.RemoveAt(m_CurrentRow-1);
                Font.ranges = rangeList;
            });
        }
        /// <summary>
        /// Routes each reported font property to the refresh it needs. Calls are ignored while
        /// m_ignoreChangeEvent is set.
        /// </summary>
        private void MonitorFontProperties(object _sender, string _propertyName)
        {
            if (m_ignoreChangeEvent)
            {
                return;
            }

            switch (_propertyName)
            {
                case "ranges":
                    {
                        BuildRanges();
                        break;
                    }
                case "TTFName":
                case "includeTTF":
                    {
                        SetIncludedFontLabel();
                        break;
                    }
                case "hinting":
                case "glyphOperations":
                case "interpreter":
                case "pointRounding":
                case "applyKerning":
                    {
                        UpdateFont();
                        break;
                    }

                case "italic":
                case "size":
                case "bold":
                case "AntiAlias":
                case "styleName":
                case "fontName":
                    {
                        if (_propertyName == "styleName")
                        {
                            // The style list is refilled while these notifications are ignored.
                            m_ignoreChangeEvent = true;
                            UpdateFontStyles(Font.fontName);
                            m_ignoreChangeEvent = false;
                        }
                        else if (_propertyName == "fontName")
                        {
                            // A family that is not installed is shown through the "not available"
                            // entry, because it has no list item of its own.
                            if (FontManager.IsFontAvailable(Font.fontName))
                            {
                                m_FontList.SelectionListBox.SelectListItems(new List<string> { Font.fontName }, true);
                            }
                            else
                            {
                                m_FontList.SetDisplayGadget(AddOrGetMissingFontEntry(Font.fontName));
                            }
                            UpdateFontStyles(Font.fontName);
                        }
                        else if (_propertyName == "AntiAlias")
                        {
                            // The handler is removed while the radio is set from the model, so the
                            // sync does not record a new undoable change.
                            RadioGroup radioAA = m_FontEditor.FindGadget<RadioGroup>("radiogroup_aa_toggle");
                            radioAA.OnValueChanged.Remove(UpdateAAGroup);
                            radioAA.ValueFromString(Font.AntiAlias == eAntiAliasMode.None ? "0" : "1");
                            radioAA.OnValueChanged.DoEveryTime(UpdateAAGroup);
                        }
                            UpdateFont();
                        break;
                    }
                case "name":
                    {
                        // The next preview update reloads the image even if its path is unchanged.
                        // The window title follows the new name.
                        m_forceReloadPreview = true;

                        if (m_FontEditor != null)
                        {
                            m_FontEditor.WindowTitleBar.LocalisationArguments = new[]{ Font.name };
                        }
                        break;
                    }
                case "textureGroupId":
                    UpdateTextureGroups();
                    break;
                case "maintainGms1Font":
                    ToggleLegacyMode(Font.maintainGms1Font);
                    ToggleFontEditorAllowInput(Font.canGenerateBitmap);
                    break;
            }
        }

        /// <summary>
        /// Updates the label used to indicate whether a font has a valid path
        /// on the filesystem or not.
        /// </summary>
        private void SetIncludedFontLabel() {

            if (Font.includeTTF && !string.IsNullOrEmpty(Font.TTFName)) {

                m_ttfPath.RequestDisabled = false;
                m_ttfPath.LocalisationArguments = new[] { RalvoVel.PrettyPrintLongPath(MacroExpansion.Expand(Font.TTFName), 3) };
            }
            else {

                m_ttfPath.RequestDisabled = true;
            }
        }

        /// <summary>
        /// Closes only when the deleted resource is the font this editor holds.
        /// </summary>
        private void FontDeleted(object _sender)
        {
            if (Font == _sender as GMFont)
                close_font_editor();
        }

        /// <summary>
        /// The label's Tag holds the family name, and a selection of the current family or without
        /// a name is ignored. Inside the undoable step the family is set, and for an installed or
        /// empty family the styles are refilled, with the first style picked when none is set.
        /// After undo or redo, the list entry matching the restored family is shown again and the
        /// editor is refreshed.
        /// </summary>
        private void FontSelectionEvent(GUIBase _selection)
        {
            if (_selection == null)
                return;

            String fontName = ((_selection as Label)?.Tag) as string;
            if (Font.fontName == fontName || fontName == null)
            {
                return;
            }

            Guid undoActionGUID = UndoManager.DoUndoableAction("Set font", Font, () => {

                Font.fontName = fontName;
                if (string.IsNullOrEmpty(Font.fontName) || FontManager.IsFontAvailable(Font.fontName)) {
                    
                    UpdateFontStyles(Font.fontName);
                    if (string.IsNullOrEmpty(Font.styleName)) {

                        m_fontStyleName.SelectionListBox.SelectListItem(0, true);
                    }
                }
            });

            Action selectListItem = () => {

                if (!m_FontList.Destroyed) {


                    GUIBase displayItem = m_FontList.SelectionListBox.Items.FirstOrDefault(_listBoxItem => _listBoxItem is Label && _listBoxItem.Tag as string == Font.fontName);
                    m_FontList.SetDisplayGadget(displayItem);
                }

                UpdateFont();
            };

            UndoAction action = UndoManager.GetAction(undoActionGUID);
            action.OnUndoActionComplete.DoEveryTime(selectListItem);
            action.OnRedoActionComplete.DoEveryTime(selectListItem);
        }

        /// <summary>
        /// Refills the style combo for _family with change events ignored. Example: an installed
        /// family with the styles Regular and Bold, where the font uses Bold, lists both and
        /// selects index 1. A missing family with no styles gets one entry holding the font's
        /// current style, selected. An installed family with no styles leaves the list empty.
        /// </summary>
        private void UpdateFontStyles(String _family)
        {

            m_ignoreStyleChanged = true;
            var styles = FontManager.GetFontStyles(_family).ToList();

            // Clear previous
            m_fontStyleName.SelectionListBox.RemoveAllListItems();

            // No styles available:
            // Add "custom" option for the font family which is not installed
            if (!styles.Any()) {

                if (!FontManager.IsFontAvailable(_family)) {

                    m_fontStyleName.SelectionListBox.AddListItem(new Label(Font.styleName), 0);
                    m_fontStyleName.SelectionListBox.SelectListItem(0, true);
                }
            }
            else {

                int index = -1;
                foreach(string style in styles) {

                    index += 1;

                    m_fontStyleName.SelectionListBox.AddListItem(new Label { Caption = style }, -1);

                    if (style == Font.styleName) {

                        m_fontStyleName.SelectionListBox.SelectListItem(index, true);
                    }
                }
            }

            m_ignoreStyleChanged = false;
        }

        /// <summary>
        /// Writes a Font element identified by the font's name, whether the options window is open,
        /// and the window's workspace chain.
        /// </summary>
        void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (Font != null)
            {
                XmlElement EditorNode = _xmlDoc.CreateElement("Font");
                EditorNode.SetAttribute("id", Font.name);
                _layoutNode.AppendChild(EditorNode);

                // Save options window open state
                EditorNode.SetAttribute("options", (m_optionsWindow != null && !m_optionsWindow.Destroyed) ? "true" : "false");
                // Save Workspace Chain
                WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_FontEditor);
                if (chain != null)
                {
                    new WorkspaceChainInfo(chain, "WorkspaceChain").SaveLayout(_xmlDoc, EditorNode);
                }
            }
        }


        /// <summary>
        /// Reads what SaveProjectLayout wrote. An element without an id is skipped. The font is
        /// looked up by name only after the whole layout restore completes, and the options window
        /// is reopened only if it was open and the font can generate a bitmap.
        /// </summary>
        void LoadProjectLayout(XmlNode _layoutNode)
        {
            XmlElement EditNode = _layoutNode as XmlElement;
            if (EditNode != null && EditNode.LocalName == "Font")
            {
                string resource = EditNode.GetAttribute("id");
                if (resource == String.Empty)
                {
                    return;
                }
                string optionsWindow = EditNode.GetAttribute("options");

                // read the Font Editor's chain info
                XmlNode node = _layoutNode.SelectSingleNode("WorkspaceChain");
                WorkspaceChainInfo chainInfo = null;
                if (node != null)
                {
                    chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                    chainInfo.LoadLayout(node);
                }

                TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;

                IDE.OnCompleteLayoutRestoreDo(() =>
                {
                    GMFont id = ProjectInfo.Current?.GetResourcesByType<GMFont>()?.Find(x => x.name == resource) as GMFont;
                    if (id != null)
                    {
                        InitFontEditor(id, workspaceTab, chainInfo);

                        // Restore options window if open
                        if (optionsWindow == "true" && Font.canGenerateBitmap)
                        {
                            OpenAdvancedOptions();
                        }
                    }
                });
            }
        }

        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Disposal only marks the object as disposed. Closing the editor goes through ClosePlugin.
        /// </summary>
        public void Dispose()
        {
            // Do Dispose Pattern. This class does not need a Finalizer because
            // it holds no explicit unmanaged resources.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        /*lint -e1540 */
        ~FontEditor() {
            this.Dispose(false);
        }
        /*lint +e1540 */
        #endregion
        private bool disposed;

        #region Shortcuts
        /// <summary>
        /// Registers this editor's keyboard shortcuts through a local helper and returns them, so
        /// that RemoveShortcuts can unregister the same objects.
        /// </summary>
        private IReadOnlyList<Shortcut> AddShortcuts()
        {
            /*lint -e1702 */
            var shortcuts = new List<Shortcut>();

            void AddShortcut(string hotkeyName, Action action)
            {
                var shortcut = new ModuleShortcut(hotkeyName, action, this);
                shortcuts.Add(shortcut);
                KeyboardShortcutManager.RegisterShortcut(shortcut);
            }

            AddShortcut("Add Range", () =>
            {
                if (m_NewRangeDialogOpen == false)
                {
                    CreateRangeDialog();
                }
            });

            AddShortcut("Delete", DeleteFontRange);
            AddShortcut("Backspace", DeleteFontRange);

            AddShortcut("Open Options", OpenAdvancedOptions);
            AddShortcut("Regenerate Font Texture", RegenerateFontTexture);

            shortcuts.RemoveAll(s => s == null); // remove all non-set shortcuts

            return shortcuts;
            /*lint +e1702 */
        }
        
        /// <summary>
        /// Called by ClosePlugin. A null list, such as after an earlier close, is ignored.
        /// </summary>
        private void RemoveShortcuts(IReadOnlyList<Shortcut> shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            shortcuts.ForEach(shortcut => KeyboardShortcutManager.UnregisterShortcut(shortcut));
        }

        #endregion
    }
}
