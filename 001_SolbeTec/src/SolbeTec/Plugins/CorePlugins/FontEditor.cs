/*
 * Provides an editor window for a single font resource per instance. The window's gadgets are
 * bound to the font model, and the sample text box, range grid, family and style lists, texture
 * group combo and texture preview are kept in step with the font's properties. A static dictionary
 * keyed by font id lets a second request for an already open font focus the existing window
 * instead of building another. Initialise dispatches on its first launch parameter (saved layout
 * XML, bookmark, or a list of font ids). InitFontEditor then builds the window and subscribes to
 * font, project and IDE events, which ClosePlugin later detaches. Font property changes flow
 * through MonitorFontProperties, while UI edits go through the undo manager, so undo and redo
 * reach the same refresh path. A child range dialog gathers characters from presets, numeric
 * bounds, quoted strings in project code or a chosen file, and merges them into the font's ranges
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using System.Xml;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// Each instance edits exactly one font, held in Font. While its window is open the instance is
    /// listed in OpenFontEditors under that font's id, and ClosePlugin removes it again.
    /// </summary>
    [ModuleName("Font Editor", "Add and edit fonts and their settings")]
    class FontEditor : IModule, IDisposable, IResourceEditor
    {
        /// <summary>
        /// Returns a one-element array holding the edited font's id. After ClosePlugin has cleared
        /// Font, the single element is null rather than the array being empty.
        /// </summary>
        public IReadOnlyList<IdReference> GetResourceIds()
        {
            return new IdReference[] { Font?.id };
        }

        /// <summary>
        /// Carries the styleable highlight colour used for the selected row of the ranges grid.
        /// StyleManager.Set runs after the default is assigned, so any value it applies through the
        /// CSS-attributed property takes the place of that default.
        /// </summary>
        public class FontRangeColour
        {
            public FontRangeColour()
            {
                SelectedRangeColour = new Colour(0xFF404040);
                StyleManager.Set(this, "font_range_selection");
            }

            [CSS("range_colour", "Colour of the bar of a selected font range", eCSSMode.Colour)]
            public Colour SelectedRangeColour { get; set; }
        }

        /// <summary>
        /// The same command name is what Initialise re-executes to open extra fonts, what the
        /// layout saver registers, and what is passed when registering the bookmark type.
        /// </summary>
        public string OpenCommand { get { return "open_font_editor"; } }
        public static FontEditorPreferences Preferences;

        /// <summary>
        /// Shared by every instance and maps a font id to the editor currently showing it.
        /// InitFontEditor inserts with Add, so Initialise and GetBookmark look an id up first and
        /// focus the existing editor, which keeps at most one editor per font id.
        /// </summary>
        static readonly Dictionary<IdReference, FontEditor> OpenFontEditors = new Dictionary<IdReference, FontEditor>();
        
        /// <summary>
        /// Registers the preferences type, loads its current values and reloads them on later
        /// changes. A reload happens only when some changed key starts with "machine.Font Editor".
        /// For example, a change list of ["machine.Font Editor.X"] reloads, while
        /// ["machine.Other.Y"] leaves Preferences untouched.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(FontEditorPreferences));
            Preferences = PreferencesManager.Get<FontEditorPreferences>();

            PreferencesManager.OnChange +=
                delegate(List<string> _settings)
                {
                    if (_settings.Any(_s => _s.StartsWith("machine.Font Editor"))) {
                        Preferences = PreferencesManager.Get<FontEditorPreferences>();
                    }
                };
        }

        ComboBox m_comboTextureGroups;
        ModulePackage m_ide;
        Window m_FontEditor;
        Window m_FontRangeEditor;
        ComboBox m_FontList;
        ComboBox m_fontStyleName;
        /// <summary>
        /// Raised by UpdateFontStyles while it refills the style list, so FontStyleNameChanged
        /// ignores the selections made during the refill and does not write them back into the
        /// font.
        /// </summary>
        bool m_ignoreStyleChanged = false;

        MultiLineTextBox m_EditBox;
        MultiLineTextBox m_RangeEditBox;

        /// <summary>
        /// Working character set of the range dialog. Presets and value ranges replace it, scans
        /// and file loads append to it, and typing in the box mirrors into it. OnCloseComplete
        /// turns it into ranges through CreateRanges.
        /// </summary>
        string m_rangeString;

        public GMFont Font;

        public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// Both lists are recreated by BuildRanges, one label per font range. UpdateFont re-applies
        /// the font family and style to the CharList labels.
        /// </summary>
        List<Label> RangeList;
        List<Label> CharList;
        /// <summary>
        /// Grid row of the selected range, or -1 when none is selected. Row 0 of the grid is the
        /// header, so row n maps to Font.ranges[n - 1] in DeleteFontRange.
        /// </summary>
        int m_CurrentRow;
        bool m_NewRangeDialogOpen;
        /// <summary>
        /// True while a range dialog exists. CreateRangeDialog returns early while it is set, and
        /// the dialog's OnCloseComplete clears it.
        /// </summary>
        bool RangeOpen;
        /// <summary>
        /// Guards MonitorFontProperties against re-entry while it writes italic and bold itself in
        /// the styleName case.
        /// </summary>
        bool m_ignoreChangeEvent = false;

        Grid m_RangesGrid;
        Label m_ttfPath;
        Label m_missingFontItem;
        Button m_regenerate;
        Button m_addrange;
        Button m_delrange;
        Radio.RadioGroup m_radioAA;

        Radio.RadioButton m_radioSample;
        Radio.RadioButton m_radioPreview;
        Image m_imagePreview;
        Label m_glyphError;
        Label m_labelTextureSize;
        CheckBox m_includeTTF;

        ConfirmDialog m_upgradeFontDialog;
        /// <summary>
        /// Records that the Sample radio was selected when the font became unavailable and Preview
        /// was forced. UpdatePreviewRadioButtons uses it to restore Sample once the font is back.
        /// </summary>
        bool m_switchedPreviewForUser = false;

        /// <summary>
        /// Panel shown only for fonts kept in maintainGms1Font mode. ToggleLegacyMode does nothing
        /// until InitFontEditor has looked this panel up.
        /// </summary>
        GUIBase m_legacyPanel;

        /// <summary>
        /// Set when the font is renamed so the next preview load reloads the image even though its
        /// path changed. Every outcome of UpdatePreviewTexture's existence check clears it, and
        /// ProjectSaved also reads it to decide whether to refresh the preview.
        /// </summary>
        bool m_forceReloadPreview = false;

        Window m_optionsWindow;
        Label m_noPreviewLabel;

        /// <summary>
        /// Gadgets switched off together by ToggleFontEditorAllowInput when the font cannot
        /// generate a bitmap. The list stays null until late in InitFontEditor, so earlier calls
        /// made during set-up only handle the options window.
        /// </summary>
        IList<GUIBase> m_toggleInputGadgets;

        FontRangeColour FontEditorColours;
        /// <summary>
        /// Upper bound on characters displayed for one range, used both in the range dialog's text
        /// box and in each grid row's character preview.
        /// </summary>
        const int MAX_RANGE_LENGTH = 512;

        /// <summary>
        /// Closing with the Destroyed reason raises the window's OnCloseBegin, which runs
        /// ClosePlugin. When no window exists the call does nothing.
        /// </summary>
        [Function("close_font_editor", "close_project_layout", "Close script editor")]
        public void close_font_editor()
        {
            if (m_FontEditor != null)
            {
                m_FontEditor.Close(eWindowCloseReason.Destroyed);
            }
        }

        /// <summary>
        /// Captures the focused gadget, or the active window if no gadget has focus, together with
        /// this instance and the font id. If no font is loaded, the id is null.
        /// </summary>
        [Function("set_bookmark", "", "Set a bookmark")]
        public FontBookmark SetBookmark()
        {
            return new FontBookmark { _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow, _owner = this, _fontId = Font?.id };
        }

        /// <summary>
        /// Two bookmarks are equal when they are the same object or their font ids compare equal
        /// with ==. The gadget and owner are ignored, so every bookmark on one font matches and the
        /// hash is derived from the id alone.
        /// </summary>
        public class FontBookmark : Bookmark, IEquatable<FontBookmark>
        {
            public IdReference _fontId;

            public override bool Equals(object obj)
            {
                FontBookmark that = obj as FontBookmark;
                if (that == null) { return false; }
                return Equals(that);
            }

            public override int GetHashCode()
            {
                return _fontId.GetHashCode().GetHashCode();
            }

            public bool Equals(FontBookmark _rhs)
            {
                if (_rhs == null) { return false; }
                if (ReferenceEquals(this, _rhs)) { return true; }
                if (_fontId == _rhs._fontId) { return true; }
                return false;
            }
        }

        /// <summary>
        /// Reopens the font named by a bookmark. If another instance already edits that font, the
        /// existing window is focused and panned to, and this extra instance is deactivated.
        /// Otherwise the font is opened in the current workspace. If the id no longer resolves to a
        /// GMFont, this instance is deactivated and no bookmark update is sent. In the two
        /// remaining cases the bookmark's owner is re-pointed to the window's owner before
        /// "update_bookmark" runs.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            FontBookmark bookmark = _bookmark as FontBookmark;
            if (bookmark == null) {     // Shouldn't happen.
                return;
            }

            // If there is an existing panel open for this filename, set focus to this and return.
            FontEditor page;
            Window w;
            if (OpenFontEditors.TryGetValue(bookmark._fontId, out page))
            {
                w = page.m_FontEditor;
                m_ide.WindowManager.SetFocus(w, true, false, true);
                m_ide.WindowManager.PanToGadget(w);
                PluginManager.DeactivatePlugin(GetType(), this); // Make sure this bookmark plugin is removed from the stack.
            }
            else
            {    
                TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;
                GMFont font = bookmark._fontId?.resource as GMFont;
                if (font != null) {
                    w = InitFontEditor(font.id, workspaceTab);
                }
                else {
                     PluginManager.DeactivatePlugin(GetType(), this);
                     return;
                }
            }

            bookmark._owner = w.Owner;

            Command.execute("update_bookmark", bookmark);
        }
        /// <summary>
        /// Pushes the font's face settings into the sample box inside a
        /// BeginUpdateFont/EndUpdateFont pair, so they apply as one batch. The face descriptor is
        /// created on first use and then filled from the font. It then refreshes the glyph error
        /// label, the grid's character labels, the range dialog box if it is open, the preview
        /// radios, legacy mode and input enabling. It returns at once when the sample box has been
        /// destroyed, as happens after the window closes.
        /// </summary>
        void UpdateFont()
        {
            if (m_EditBox.Destroyed) return;

            m_EditBox.BeginUpdateFont();
            if (m_EditBox.FaceDescriptor == null)
                m_EditBox.FaceDescriptor = new FaceOpDescriptor();

            FontHelper.SetFaceDescriptorFromFont(m_EditBox.FaceDescriptor, Font);
            
            m_EditBox.FontItalic = Font.italic;
            m_EditBox.FontBold = Font.bold;
            m_EditBox.FontSize = Font.size;
            m_EditBox.FontName = Font.fontName;
            // Any AntiAlias value whose integer form is above zero counts as anti-aliased for the
            // text box.
            m_EditBox.FontAntiAlias = (int)Font.AntiAlias > 0;
            m_EditBox.FontStyleName = Font.styleName;
            m_EditBox.EndUpdateFont();

            UpdateErrorLabel();

            // Update the char labels
            if (CharList != null)
            {
                foreach (Label l in CharList)
                {
                    // Character labels keep their own requested size and always render with
                    // anti-aliasing and no style flags. Only the family and the style name follow
                    // the font.
                    l.SetFont(Font.fontName, l.Font.RequestedSize, eAntiAliasMode.On, eFontStyleFlags.None, Font.styleName);
                }
            }

            // The range box exists only while the range dialog is open. Size is not copied, so it
            // keeps the size from its layout.
            if (m_RangeEditBox != null && !m_RangeEditBox.Destroyed)
            {
                m_RangeEditBox.BeginUpdateFont();
                m_RangeEditBox.FontItalic = Font.italic;
                m_RangeEditBox.FontBold = Font.bold;
                m_RangeEditBox.FontName = Font.fontName;
                m_RangeEditBox.FontAntiAlias = (int)Font.AntiAlias > 0;
                m_RangeEditBox.FontStyleName = Font.styleName;
                m_RangeEditBox.EndUpdateFont();
            }

            UpdatePreviewRadioButtons();
            ToggleLegacyMode(Font.maintainGms1Font);
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
        }

        /// <summary>
        /// When the family is missing, Sample is disabled and Preview is forced, and the flag is
        /// set if the user had been on Sample. When the family is available again, Sample is
        /// re-enabled and reselected only if that flag was set. A user who chose Preview by hand
        /// therefore stays on Preview.
        /// </summary>
        private void UpdatePreviewRadioButtons()
        {
            // If the font isn't available, disable the sample radio button and enable the preview one
            if (!FontManager.IsFontAvailable(Font.fontName))
            {
                if (m_radioSample.Selected) { m_switchedPreviewForUser = true; }

                m_radioSample.Deactivated = true;
                m_radioPreview.Selected = true;
            }
            else
            {
                // If the font is available, then enable the sample radio button
                m_radioSample.Deactivated = false;

                // We only want to automatically switch to the preview when the font is not available,
                // but we also want to put them back onto the sample radio button once it becomes available,
                // so check if we disabled sample for the user and then enable it if they want it.
                if (m_switchedPreviewForUser)
                {
                    m_radioSample.Selected = true;
                    m_switchedPreviewForUser = false;
                }
            }
        }

        /// <summary>
        /// The Preview branch leaves hiding the sample box and showing the size label to
        /// UpdatePreviewTexture, because that depends on an asynchronous file check.
        /// </summary>
        private void UpdatePreviewStateFromRadio()
        {
            if (m_radioSample.Selected)
            {
                // Sample (edit) selected
                m_imagePreview.RequestDisabled = true;
                m_EditBox.RequestDisabled = false;
                m_labelTextureSize.RequestDisabled = true;
            }
            else
            {
                // Preview (image) selected
                m_imagePreview.RequestDisabled = false;
                UpdatePreviewTexture();
            }
        }

        /// <summary>
        /// Hides the sample box, then checks asynchronously whether the texture file exists. If the
        /// expanded path differs from the image's current path, the new path is set, and the frame
        /// is reloaded only when a rename forced it. If the path is unchanged, the current frame is
        /// reloaded so a texture regenerated in place becomes visible. A missing file and a failed
        /// check both show the no-preview label.
        /// </summary>
        private void UpdatePreviewTexture()
        {
            m_EditBox.RequestDisabled = true;
            string path = Font.adapter<GMFontAdapter>().GetFontTexturePath();
            FileSystem.FileExists(path,
                (object _result, object _data) =>
                {
                    if ((FileError)_result == FileError.OK)
                    {
                        if (path.Expand() != m_imagePreview.ImagePath) // Don't reload if exists but unchanged such as when switching preview styles
                        {
                            m_imagePreview.ImagePath = path;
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

                        m_noPreviewLabel.RequestDisabled = true;
                    
                        m_labelTextureSize.RequestDisabled = false;
                        
                        // m_imagePreview updates async... need to listen for when it's loaded after path is set, which is where
                        // we can use its pixel width/height, but to fix the issue with it not being updated, we can just use the
                        // first frame's width/height
                        TextureRef texref  = m_imagePreview.GetFrameTexture(0);
                        // First fills the size label from frame 0 so it is not empty. The OnLoad
                        // handler then replaces those numbers with the loaded image's size and
                        // removes itself, so it runs only once per preview update.
                        m_labelTextureSize.LocalisationArguments = new string[] { texref.width.ToString(), texref.height.ToString() };

                        ImageRef img = texref.GetActualTexture().ImageRef; // Note: m_imagePreview is async so using the same image will update both at the same time
                        img.OnLoad += delegate(ImageRef _img)
						{
							_img.OnLoad.RemoveThis();
							m_labelTextureSize.RequestDisabled = false;
							m_labelTextureSize.LocalisationArguments = new string[] { _img.width.ToString(), _img.height.ToString() };
						};
                    }
                    else
                    {
                        m_forceReloadPreview = false; // Only used to reload after a regeneration has saved so error doesn't matter here
                        m_noPreviewLabel.RequestDisabled = false;
                        m_labelTextureSize.RequestDisabled = true;
                    }
                },
                (FileError _result, string _message, object _data) =>
                {
                    m_forceReloadPreview = false; // Only used to reload after a regeneration has saved so error doesn't matter here
                    m_noPreviewLabel.RequestDisabled = false;
                    m_labelTextureSize.RequestDisabled = true;
                }
            );
            
        }

        /// <summary>
        /// The label serves two messages. A missing family takes priority and returns early.
        /// Otherwise the actual font is fetched with Bold and Italic flags from the model and Mono
        /// rendering when anti-aliasing is off, and the label is shown only if that font had to use
        /// replacement glyphs. For example, a bold italic font with AA off requests Bold|Italic in
        /// Mono mode.
        /// </summary>
        private void UpdateErrorLabel()
        {
            if (m_glyphError == null) { return; }
            if (!FontManager.IsFontAvailable(Font.fontName))
            {
                m_glyphError.LocalisationCaption = "FontEditor_MissingFontError";
                m_glyphError.ToolTipLocalisationCaption = "FontEditor_MissingFontError_Tooltip";
                m_glyphError.RequestDisabled = false;
                return;
            }

            // Check if the glyph map requires replacement glyphs because there were no glyphs in the font file
            eFontStyleFlags style = eFontStyleFlags.None;
            if (Font.bold) { style |= eFontStyleFlags.Bold; }
            if (Font.italic) { style |= eFontStyleFlags.Italic; }
            FontTTF actualFont = FontManager.GetFont(Font.fontName, Font.size, style, (Font.AntiAlias == eAntiAliasMode.Off) ? eRenderMode.Mono : eRenderMode.Normal, Font.styleName);
            m_glyphError.LocalisationCaption = "FontEditor_ReplacementGlyphError";
            m_glyphError.ToolTipLocalisationCaption = "FontEditor_ReplacementGlyphError_Tooltip";
            m_glyphError.RequestDisabled = !(actualFont.UsesReplacementGlyphs);
        }

        /// <summary>
        /// Writes the bounds into the two numeric boxes and replaces the working set with every
        /// character from start to end inclusive, skipping codes below 32. For example, 48..57
        /// gives "0123456789", while 0..40 yields only the nine characters from 32 to 40.
        /// </summary>
        void SetRange(int _start, int _end, MultiLineTextBox _EditBox, NumericTextBox _StartRange, NumericTextBox _EndRange)
        {
            _StartRange.Text = _start.ToString();
            _EndRange.Text = _end.ToString();

            StringBuilder builder = new StringBuilder();
            for (int i = _start; i <= _end; i++)
            {
                if (i >= 32)
                {
                    builder.Append((char)i);
                }
            }

            m_rangeString = builder.ToString();

            SetRangeText(m_rangeString);
        }

        /// <summary>
        /// Reads the box itself rather than the argument, so the working set always matches what
        /// was typed.
        /// </summary>
        void OnRangeTextChanged(string _text)
        {
            if (m_RangeEditBox != null)
            {
                m_rangeString = m_RangeEditBox.Text;
            }
        }


        /// <summary>
        /// Shows the given text in the range box, keeping only characters the box's font has glyphs
        /// for. It stops after MAX_RANGE_LENGTH kept characters and appends a localised notice.
        /// OnRangeTextChanged is detached while writing, so the filtered display does not overwrite
        /// m_rangeString. For example, 600 drawable characters show 512 plus the notice, yet all
        /// 600 remain in the working set.
        /// </summary>
        void SetRangeText(string _text)
        {
            if (m_RangeEditBox != null && !m_RangeEditBox.Destroyed)
            {
                m_RangeEditBox.OnTextChanged -= OnRangeTextChanged;
                FontTTF ttf = m_RangeEditBox.StyleConfig.Font;
                StringBuilder data = new StringBuilder();
                string s = _text;
                foreach(char c in s)
                {
                    if (ttf.GetGlyph(c) != null)
                    {
                        data.Append(c);
                    }
                    if (data.Length >= MAX_RANGE_LENGTH)
                    {
                        data.Append(" " + Language.GetString("fonteditor_toomanyglyphs"));
                        break;
                    }
                }

                m_RangeEditBox.Text = data.ToString();
                m_RangeEditBox.OnTextChanged += OnRangeTextChanged;
            }
        }

        /// <summary>
        /// Gathers code file paths from four sources: each script, each event of each object whose
        /// event list is not null, each timeline moment's event, and each room instance with
        /// creation code on an instance layer. The 1024 capacity is only an initial size.
        /// </summary>
        List<String> GetScriptList()
        {
            List<String> files = new List<String>(1024);
            IEnumerable<GMScript> scriptList = ResourcesHelper.RetrieveResourceListByType<GMScript>();
            IEnumerable<GMObject> objectList = ResourcesHelper.RetrieveResourceListByType<GMObject>();
            IEnumerable<GMTimeline> timelineList = ResourcesHelper.RetrieveResourceListByType<GMTimeline>();
            IEnumerable<GMRoom> roomList = ResourcesHelper.RetrieveResourceListByType<GMRoom>();

            foreach (GMScript script in scriptList)
            {
                string pth = script.adapter<GMScriptAdapter>().GetScriptPath();
                files.Add(pth);
            }

            foreach (GMObject obj in objectList)
            {
                ResourceList<GMEvent> evnts = obj.eventList;
                if (evnts != null)
                {
                    foreach (GMEvent evnt in evnts)
                    {
                        string pth = evnt.adapter<GMEventAdapter>().GetCodePath();
                        files.Add(pth);
                    }
                }
            }

            foreach (GMTimeline timeline in timelineList)
            {
                foreach (GMMoment moment in timeline.momentList)
                {
                    string pth = moment.evnt.adapter<GMEventAdapter>().GetCodePath();
                    files.Add(pth);
                }
            }

            foreach (GMRoom room in roomList)
            {
                if (room.layers != null) {
                    foreach (GMRLayer layer in room.layers) {
                        GMRInstanceLayer instLayer = layer as GMRInstanceLayer;
                        if (instLayer != null && instLayer.instances != null) {
                            foreach (GMRInstance instance in instLayer.instances) {
                                if (instance.hasCreationCode) {
                                    string pth = room.adapter<GMRoomAdapter>().GetInstanceCreationCodePath(instance);
                                    files.Add(pth);
                                }
                            }
                        }
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Appends each character of code 32 or above that is not yet in the lookup to the working
        /// set, then redraws the box. The lookup is shared by all calls in one scan, so a character
        /// repeated across several files is added once.
        /// </summary>
        void AddTextSequence(string _seq, Dictionary<char, bool> _lookup, MultiLineTextBox _EditBox)
        {
            foreach (char c in _seq)
            {
                if (c < 32) continue;
                bool found = false;
                if (!_lookup.TryGetValue(c, out found))
                {
					// The lock uses the edit box as its monitor while updating the lookup and the
					// working set.
					lock(_EditBox)
					{
						// Otherwise add to lookup.
						_lookup.Add(c, true);
						m_rangeString += c.ToString();
					}
                }
            }
            SetRangeText(m_rangeString);
        }

        /// <summary>
        /// Reads every file asynchronously and advances the progress bar by 1/count on each
        /// callback, success or error alike. The bar completes when the remaining count reaches
        /// zero. For example, with 4 files the bar moves in steps of 0.25 and completes on the
        /// fourth callback, whatever order they arrive in.
        /// </summary>
        void ScanFiles(List<string> _files, MultiLineTextBox _EditBox)
        {
            float ProgDelta = 1.0f / _files.Count;
            float ProgTotal = 0.0f;
            int TotalFiles = _files.Count;
            m_ide.WindowManager.UpdateProgressBar("Process", 0.0f);

            Dictionary<char, bool> lookup = new Dictionary<char, bool>();
            foreach (string s in _files)
            {
                string Text = "";
                FileSystem.ReadText(s,
                (object _result, object _userData) =>
                {
                    Text = _result as string;
                    // Quotes are paired by position: the text between each opening quote and the
                    // next quote is taken as one literal, and the search resumes after the closing
                    // quote. For example, a("hi") + "yo" yields "hi" and then "yo".
                    int idx = Text.IndexOf('"');
                    while (idx >= 0)
                    {
                        if (idx > Text.Length) { break; }
                        int endIdx = Text.IndexOf('"', idx + 1);
                        if (endIdx < 0) { break; }
                        string sub = Text.Substring(idx + 1, endIdx - idx - 1);
                        AddTextSequence(sub, lookup, _EditBox);
                        idx = Text.IndexOf('"', endIdx + 1);
                    }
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
                },
                 (FileError _result, string _message, object _userData) =>
                 {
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
                 }, (int)0, null, s);
            }

        }

        /// <summary>
        /// Adds every printable character of one whole file, de-duplicated within this load, to the
        /// working set. A read error is ignored and leaves the set unchanged.
        /// </summary>
        private void LoadFile(string _file, MultiLineTextBox _EditBox)
        {
            Dictionary<char, bool> lookup = new Dictionary<char, bool>();
            string Text = "";
            FileSystem.ReadText(_file,
                (object _result, object _userData) =>
                {
                    Text = _result as string;
                    AddTextSequence(Text, lookup, _EditBox);
                },
                (FileError _result, string _message, object _userData) =>
                {
                },(int)0,null,_file);
        }

        /// <summary>
        /// Applies the numeric bounds only when both boxes parse as integers and start is not above
        /// end. Otherwise it returns silently. For example, 65 and 70 produce "ABCDEF", while 70
        /// and 65 do nothing.
        /// </summary>
        private void AddValueRange(MultiLineTextBox _EditBox, NumericTextBox _StartRange, NumericTextBox _EndRange)
        {
            int Start;
            bool bStart = Int32.TryParse(_StartRange.Text, out Start);
            int End;
            bool bEnd = Int32.TryParse(_EndRange.Text, out End);
            if (!bStart || !bEnd) return;
            if (Start > End) return;

            SetRange(Start, End, _EditBox, _StartRange, _EndRange);
        }

        /// <summary>
        /// Builds the range dialog, chains it to the editor window and wires its buttons. The
        /// captured locals closing and CopyRange decide the outcome of a close. Only the Add button
        /// sets CopyRange, so closing the dialog any other way discards the working set.
        /// OnCloseComplete then merges the set into the font and returns focus to the main editor.
        /// </summary>
        private void CreateRangeDialog()
        {
            // Don't open another range editor. Could do options to add to list of ranges later.
            if (RangeOpen)
                return;

           RangeOpen = true;

            bool closing = false;
            bool CopyRange = false;

            List<IGadget> glist = m_ide.WindowManager.CreateLayout("fonteditor_range");

            m_FontRangeEditor = glist[0] as Window;

            m_RangeEditBox = m_FontRangeEditor.FindGadget<MultiLineTextBox>("fontrange_font_textbox");
            // Applies the edited font to the freshly found range box, so the glyph filtering in
            // SetRangeText checks against the font being edited.
            UpdateFont();

            Button NormalRangeButton = m_FontRangeEditor.FindGadget<Button>("fontrange_normal_button");
            Button DigitsRangeButton = m_FontRangeEditor.FindGadget<Button>("fontrange_digits_button");
            Button ASCIIRangeButton = m_FontRangeEditor.FindGadget<Button>("fontrange_ascii_button");
            Button ASCIILettersRangeButton = m_FontRangeEditor.FindGadget<Button>("fontrange_letters_button");

            Button ScanButton = m_FontRangeEditor.FindGadget<Button>("fontrange_fromcode_button");
            Button FileReadButton = m_FontRangeEditor.FindGadget<Button>("fontrange_fromfile_button");
            NumericTextBox StartRange = m_FontRangeEditor.FindGadget<NumericTextBox>("fontrange_start_range");
            NumericTextBox EndRange = m_FontRangeEditor.FindGadget<NumericTextBox>("fontrange_end_range");
            Button AddRangeButton = m_FontRangeEditor.FindGadget<Button>("fontrange_add_range");

            m_RangeEditBox.OnTextChanged += OnRangeTextChanged;
            // Seeds the working set from whatever text the layout puts in the box.
            m_rangeString = m_RangeEditBox.Text;

            // Presets: 32..127 is printable ASCII, 48..57 the digits, and 32..255 extends the
            // first preset to code 255. Each preset replaces the working set.
            NormalRangeButton.OnButtonClick += delegate()
            {
                SetRange(32, 127, m_RangeEditBox, StartRange, EndRange);
            };

            DigitsRangeButton.OnButtonClick += delegate()
            {
                SetRange(48, 57, m_RangeEditBox, StartRange, EndRange);
            };

            ASCIIRangeButton.OnButtonClick += delegate()
            {
                SetRange(32, 255, m_RangeEditBox, StartRange, EndRange);
            };

            // Builds A to Z and then a to z directly, 52 characters, leaving out codes 91 to 96.
            // The numeric boxes still show 65 and 122 as the outer bounds.
            ASCIILettersRangeButton.OnButtonClick += delegate()
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 65; i <= 90; i++)
                {
                    builder.Append((char)i);
                }

                for (int i = 97; i <= 122; i++)
                {
                    builder.Append((char)i);
                }

                m_rangeString = builder.ToString();
                SetRangeText(m_rangeString);
                StartRange.Text = "65";
                EndRange.Text = "122";
            };

            // Clears the box before scanning project code. It scans only when at least one file
            // was found, which also keeps ScanFiles' 1/count progress step from dividing by zero.
            ScanButton.OnButtonClick += delegate()
            {
                m_RangeEditBox.Text = "";
                // Find all the source scripts
                List<string> files = GetScriptList();
                if (files.Count != 0)
                {
                    ScanFiles(files, m_RangeEditBox);
                }
            };

            // Single-file picker. The result is used as a path, and loading replaces the box
            // contents with that file's printable characters.
            FileReadButton.OnButtonClick += delegate()
            {
                IOpenFileDialog dialog = FileSystem.OpenFileDialog();
                dialog.MultiSelect = false;
				dialog.InitialDirectory = null;

                dialog.ShowDialog(
                (object _result, object _data) =>
                {
                    // Handle the list of files opened
                    string Text = (string)_result;
                    m_RangeEditBox.Text = "";
                    LoadFile(Text, m_RangeEditBox);
                },
                (FileError _result, string _message, object _data) =>
                {
                }
                );
            };

            // Completing either numeric box re-evaluates both bounds together.
            StartRange.OnInputComplete += delegate(string _value)
            {
                AddValueRange(m_RangeEditBox, StartRange, EndRange);
            };

            EndRange.OnInputComplete += delegate(string _value)
            {
                AddValueRange(m_RangeEditBox, StartRange, EndRange);
            };

            // The closing flag stops a second click, or a click after the dialog has begun
            // closing, from issuing another close.
            AddRangeButton.OnButtonClick += delegate()
            {
                if (closing)
                    return;

                closing = true;
                CopyRange = true;
                m_FontRangeEditor.Close(eWindowCloseReason.Destroyed);


            };

            m_FontRangeEditor.OnCloseBegin += delegate()
            {
                closing = true;

                m_NewRangeDialogOpen = false;
            };


            // Ranges editor close stuff
            m_FontRangeEditor.OnCloseComplete += delegate()
            {
                // If we are adding a range, create it from the output text and save to the font
                if (CopyRange && !string.IsNullOrEmpty(m_rangeString))
                {
                    List<FontRange> RangesToAdd = CreateRanges(m_rangeString);
                    // The undo action replaces the whole range list. CreateRanges already includes
                    // the existing ranges, so nothing previously in the font is lost.
                    UndoManager.DoUndoableAction("Font range updated", Font, () =>
                    {
                        if (Font != null)
                        {
                            Font.ranges = RangesToAdd.ToResourceList();
                        }
                    });
                }

                RangeOpen = false;
                m_ide.WindowManager.SetFocus(m_FontEditor, true, false, true);
                m_ide.WindowManager.PanToGadget(m_FontEditor);
            };

            m_ide.WindowManager.AddChainLink(m_FontEditor, m_FontRangeEditor);
            m_ide.WindowManager.SetFocus(m_FontRangeEditor, true, false, true);
            m_ide.WindowManager.PanToGadget(m_FontRangeEditor);
        }

        /// <summary>
        /// Rebuilds the grid from Font.ranges and leaves the grid alone if the list is null. Row 0
        /// is the header: removing row 1 once per other row clears the rest. Each range then gets a
        /// bounds label in column 0 and a character preview in column 1, both tagged with their
        /// row. Clicking either cell highlights that row. The selection is reset to -1, and
        /// UpdateFont restyles the new character labels.
        /// </summary>
        void BuildRanges()
        {
            // nothing in list
            if(Font.ranges == null)
                return;

            // clear current
            {
                int numRows = m_RangesGrid.GridRowLayout.Length - 1;
                for (int i = 0; i < numRows; i++)
                {
                    m_RangesGrid.RemoveRow(1);
                }
            }

            // add loop rows after, not just 'row 1'
            int row = 1;
            RangeList = new List<Label>();
            CharList = new List<Label>();
            m_CurrentRow = -1;

            foreach(FontRange r in Font.ranges)
            {
                m_RangesGrid.InsertRow(row, new GridLayout());

                // Add the range label
                Label Lab1 = new Label(r.lower + "..." + r.upper);
                Lab1.Tag = row;
                RangeList.Add(Lab1);
                Lab1.MarginRight = 5;
                Lab1.Left = 0;

                m_RangesGrid.AddChildGadget(Lab1, row, 0);

                string CharText = "";
                // The preview shows at most MAX_RANGE_LENGTH + 1 characters, from lower to lower +
                // rangeLength inclusive. For example, 32..127 shows 96 characters with no notice,
                // while 0..1000 shows 513 characters followed by the notice.
                int rangeLength = Math.Min((r.upper - r.lower), MAX_RANGE_LENGTH);
                int rangeMax = r.lower + rangeLength;
                for (int i = r.lower; i <= rangeMax; i++)
                {
                    CharText += ((char)i).ToString();
                }

                if (rangeLength == MAX_RANGE_LENGTH)
                {
                    CharText += " " + Language.GetString("fonteditor_toomanyglyphs");
                }

                // Add the preview char label
                Label Lab2 = new Label(CharText);
                Lab2.Tag = row;
                Lab2.Left = 0;
                Lab2.SetFont(Font.fontName, Lab2.Font.RequestedSize, eAntiAliasMode.On, eFontStyleFlags.None, Font.styleName);
                CharList.Add(Lab2);

                m_RangesGrid[0, row].GUIFlags |= eGUIFlags.RecieveInput;
                m_RangesGrid[0, row].OnMouseDown += delegate(float _mousex, float _mousey, eMouseButtons _buttons)
                {
                    HighlightRangeRow(m_RangesGrid, Lab1);
                };
                m_RangesGrid[1, row].GUIFlags |= eGUIFlags.RecieveInput;
                m_RangesGrid[1, row].OnMouseDown += delegate(float _mousex, float _mousey, eMouseButtons _buttons)
                {
                    HighlightRangeRow(m_RangesGrid, Lab1);
                };

                m_RangesGrid.AddChildGadget(Lab2, row, 1);

                row++;
            }

            UpdateFont();
        }

        /// <summary>
        /// Merges the font's existing characters with the new text, sorts the codes and splits them
        /// into runs of consecutive values. For example, existing 65..67 plus "DZ" gives the codes
        /// 65, 66, 67, 68, 90. The code 90 breaks the run because 68 is not 89, so 65..68 is
        /// emitted, and the loop ends with 90..90 open. Callers pass non-empty text, so the sorted
        /// list always has a last element for the final check.
        /// </summary>
        List<FontRange> CreateRanges(string _text_to_add)
        {
            // Get the hash of all the existing characters in the font
            Dictionary<char, bool> HashChars = new Dictionary<char, bool>(4096);
            foreach(FontRange fr in Font.ranges)
            {
                for (int i = fr.lower; i <= fr.upper; i++)
                {
                    HashChars.Add((char)i, true);
                }
            }

            // Add new characters to font hash
            foreach (char c in _text_to_add)
            {
                bool empty = false;
                if (!HashChars.TryGetValue(c, out empty))
                {
                    // Otherwise add to lookup.
                    HashChars.Add(c, true);
                }
            }

            // Now we need to sort this into a list of ranges
            
            // Copy dictionary to a sorted list of keys
            List<int> NewSortedList = new List<int>(HashChars.Count);
            foreach (KeyValuePair<char, bool> c in HashChars)
            {
                NewSortedList.Add(c.Key);
            }
            NewSortedList.Sort();

            // Convert the sorted list to font range sequences
            List<FontRange> NewRanges = new List<FontRange>();
            int start_range = -1;
            int end_range = -1;
            foreach (int c in NewSortedList)
            {
                if (start_range == -1)
                {
                    start_range = c;
                    end_range = c;
                }
                else
                {
                    if (end_range != c - 1)
                    {
                        NewRanges.Add(new FontRange(start_range, end_range));
                        start_range = c;
                    }
                }
                end_range = c;
            }

            // catch last range case (ie. where the while loop doesn't wrap up with the last case)
            if (end_range == NewSortedList[NewSortedList.Count - 1])
            {
                NewRanges.Add(new FontRange(start_range, end_range));
            }

            return NewRanges;
        }

        /// <summary>
        /// Clears every data row's highlight to a fully transparent colour, then colours both cells
        /// of the clicked row with the styled highlight and records that row as the current
        /// selection. Callers pass the editor's own grid.
        /// </summary>
        private void HighlightRangeRow(Grid m_RangesGrid, Label l)
        {
            // Clear the current highlight
            for (int i = 1; i <= Font.ranges.Count; i++)
            {
                m_RangesGrid[0, i].ContentColour = new Colour(0, 0, 0, 0);
                m_RangesGrid[1, i].ContentColour = new Colour(0, 0, 0, 0);
            }

            m_CurrentRow = (int)l.Tag;
            m_RangesGrid[0, m_CurrentRow].ContentColour = FontEditorColours.SelectedRangeColour;
            m_RangesGrid[1, m_CurrentRow].ContentColour = FontEditorColours.SelectedRangeColour;
        }

        /// <summary>
        /// Dispatches on the first launch parameter: a layout XML node, a bookmark, or a list of
        /// font ids. For a list, fonts already open are focused and the rest are collected. If
        /// nothing is left, this instance deactivates itself. The workspace tab comes from
        /// Params[2] when that is a TabItem and otherwise from the current workspace.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            if (_ide.Params != null)
            {
                // If there is a project layout node or bookmark then we need to find the font and open it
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
                    IReadOnlyList<IdReference> fontIds = _ide.Params[0] as IReadOnlyList<IdReference>;
                    List<IdReference> fontsToOpen = new List<IdReference>();
                    foreach (IdReference fontId in fontIds)
                    {
                        FontEditor page;
                        if (OpenFontEditors.TryGetValue(fontId, out page))
                        {
                            m_ide.WindowManager.SetFocus(page.m_FontEditor, true, false, true);
                            m_ide.WindowManager.PanToGadget(page.m_FontEditor);
                        }
                        else
                        {
                            fontsToOpen.Add(fontId);
                        }
                    }

                    if (fontsToOpen.Count == 0)
                    {
                        PluginManager.DeactivatePlugin(typeof(FontEditor), this);
                        return;
                    }
                    // open the first font in a workspace tab and the rest in this workspace.
                    TabItem workspaceTab = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;
                    if (workspaceTab == null) { workspaceTab = m_ide.WindowManager.CurrentWorkspace; }
                    InitFontEditor(fontsToOpen[0], workspaceTab);
                    // One instance holds one Font, so each remaining font is sent back through
                    // open_font_editor with the same workspace tab in the third slot, which is
                    // what the Params[2] read above picks up.
                    for (int i = 1; i < fontsToOpen.Count; i++)
                    {
                        Command.execute("open_font_editor", new List<IdReference> { fontsToOpen[i] }, null, workspaceTab);
                    }
                }    
            }
        }

        /// <summary>
        /// Builds and wires one editor window. Order matters here. Font is set and registered first
        /// because nearly every handler reads it. Gadgets are looked up before BuildRanges, whose
        /// UpdateFont call uses them. m_legacyPanel and m_toggleInputGadgets are assigned only
        /// after that, so the early ToggleLegacyMode and ToggleFontEditorAllowInput calls skip
        /// their gadget work. The final calls at the end then apply the real state.
        /// </summary>
        Window InitFontEditor(IdReference _id, TabItem _workspaceTab, WorkspaceChainInfo _chainInfo = null)
        {
            Font = _id.resource as GMFont;
            OpenFontEditors.Add(Font.id, this);

            m_FontRangeEditor = null;
            List<IGadget> editLayout = m_ide.WindowManager.CreateLayout("font_editor");
            m_FontEditor = editLayout[0] as Window;

            ProjectLayout.RegisterForSave(m_FontEditor, this, SaveProjectLayout, "open_font_editor");

            Command.execute("register_bookmark_type", this, "open_font_editor");
            
            // Update window title with item's name
            m_FontEditor.WindowTitleBar.LocalisationArguments = new string[] { Font.name };

            FontEditorColours = new FontRangeColour();

            m_EditBox = m_FontEditor.FindGadget<MultiLineTextBox>("font_editbox");
            m_EditBox.StyleConfig.DPIOverride = 96;	// The font editor forces all fonts to use this so that the glyph widths are uniform across all platforms.
            
            m_FontList = m_FontEditor.FindGadget<ComboBox>("font_list");

            m_imagePreview = m_FontEditor.FindGadget<Image>("image_preview");
            if (m_imagePreview != null) 
            { 
                m_imagePreview.RequestDisabled = true;
            }

            m_RangesGrid = m_FontEditor.FindGadget<Grid>("font_ranges");

            m_delrange = m_FontEditor.FindGadget<Button>("font_del_range");

            NumericTextBox txtSize = m_FontEditor.FindGadget<NumericTextBox>("font_size");

            m_addrange = m_FontEditor.FindGadget<Button>("font_add_range");
            m_regenerate = m_FontEditor.FindGadget<Button>("font_regenerate");

            m_fontStyleName = m_FontEditor.FindGadget<ComboBox>("font_style");
            m_fontStyleName.OnSelectionChange += FontStyleNameChanged;

            m_comboTextureGroups = m_FontEditor.FindGadget<ComboBox>("combo_texturegroup");
            m_glyphError = m_FontEditor.FindGadget<Label>("label_glypherror");
            m_labelTextureSize = m_FontEditor.FindGadget<Label>("label_texsize");
            m_noPreviewLabel = m_FontEditor.FindGadget<Label>("label_no_preview");
            m_noPreviewLabel.RequestDisabled = true;

            Button optionsTab = m_FontEditor.FindGadget<Button>("font_options");
            if (optionsTab != null) 
            { 
                optionsTab.OnButtonClick += OpenAdvancedOptions;
                KeyboardShortcutManager.RegisterButton("Font Editor", "open_options", optionsTab, m_FontEditor.Owner);
            }
            
            if (m_labelTextureSize != null) 
            { 
				m_labelTextureSize.RequestDisabled = true;
            	m_labelTextureSize.LocalisationArguments = new string[] { "0", "0" };
            }

            if (m_glyphError != null) { m_glyphError.RequestDisabled = true; }

            if (m_comboTextureGroups != null)
            {
                UpdateTextureGroups();

                // Removing before adding guarantees exactly one subscription.
                m_comboTextureGroups.OnSelectionChange -= TextureGroupSelected;
                m_comboTextureGroups.OnSelectionChange += TextureGroupSelected;
            }

            m_includeTTF = m_FontEditor.FindGadget<CheckBox>("checkbox_includettf");
            m_ttfPath = m_FontEditor.FindGadget<Label>("label_ttfpath");
            m_includeTTF.OnUpdated += IncludeTTFClicked;

            SetIncludedFontLabel();

            // AA radio
            Radio.RadioGroup aaToggles = m_FontEditor.FindGadget<Radio.RadioGroup>("radiogroup_sample_preview");
            m_radioSample = aaToggles.FindGadget<Radio.RadioButton>("radio_sample");
            m_radioPreview = aaToggles.FindGadget<Radio.RadioButton>("radio_texture");
            aaToggles.OnValueChanged += delegate(string a)
            {
                UpdatePreviewStateFromRadio();
            };

            m_radioAA = m_FontEditor.FindGadget<Radio.RadioGroup>("radiogroup_aa_toggle");
            // In the radio group, "0" means anti-aliasing on and "1" means off. UpdateAAGroup and
            // the AntiAlias case of MonitorFontProperties use the same mapping.
            m_radioAA.ValueFromString(Font.AntiAlias == eAntiAliasMode.On ? "0" : "1");
            m_radioAA.OnValueChanged += UpdateAAGroup;

            // Bind the font to the editor and all input fields
            m_FontEditor.BindModelObject(Font);

            // From here on, font property changes reach MonitorFontProperties, so any later UI
            // refresh can be driven by the model.
            Font.StartWatchingForChange(MonitorFontProperties);
            Font.OnDeleted += FontDeleted;

            UpdateFontList();

            m_FontList.OnSelectionChange += FontSelectionEvent;

            BuildRanges();

            m_NewRangeDialogOpen = false;

            m_addrange.OnButtonClick += delegate ()
            {
                if (m_NewRangeDialogOpen)
                    return;

                CreateRangeDialog();
            };
            KeyboardShortcutManager.RegisterButton("Font Editor", "add_new_range", m_addrange, m_FontEditor.Owner);

            m_delrange.OnButtonClick += DeleteFontRange;
            KeyboardShortcutManager.RegisterButton("Font Editor", "delete_selected_range", m_delrange, m_FontEditor.Owner);

            // Beginning to close and being destroyed both lead to ClosePlugin. ClosePlugin
            // unsubscribes OnDestroyed first, so its clean-up runs once per window.
            m_FontEditor.OnCloseBegin += ClosePlugin;
            m_FontEditor.OnDestroyed += OnEditorDestroyed;

            // Update the texture timestamp
            GUIBase regenTimestamp = m_FontEditor.FindGadget("img_regenstamp");
            if (regenTimestamp != null)
            {
                regenTimestamp.ToolTipLocalisationArguments = new string[]{ "N/A" };
                UpdateTextureTimestamp(regenTimestamp);
            }

            if(m_regenerate != null)
            {
                m_regenerate.Deactivated = (Font.canGenerateBitmap == false);
                // Disables the button, flags the font to regenerate its bitmap and saves only this
                // font. When the save finishes, the button is re-enabled, the timestamp tooltip is
                // refreshed and a success or failure message is shown on the desktop that was
                // current at click time.
                m_regenerate.OnButtonClick += delegate()
                {
                    if (Font == null)
                        return;

                    m_regenerate.Deactivated = true;
                    Font.regenerateBitmap = true;
                    int desktop = WindowManager.CurrentDesktopID;
                    IDE.SaveSelectedResources(new List<ResourceBase>(1) { Font }, _success =>
                    {
                        m_regenerate.Deactivated = false;
                        UpdateTextureTimestamp(regenTimestamp);
                        TextureHelper.ShowRegeneratedFontTextureMessage(_success, desktop, 1, 0, 0, "machine.Font Editor.SuccessRegenerateDialog", "machine.Font Editor.FailureRegenerateDialog");
                    });
                };
                KeyboardShortcutManager.RegisterButton("Font Editor", "regenerate_font_texture", m_regenerate, m_FontEditor.Owner);
            }

            // Add us to a chain.
            m_ide.WindowManager.AddChainRoot(m_FontEditor, _workspaceTab);

            m_ide.WindowManager.SetFocus(m_FontEditor, true, false, true);
            m_ide.WindowManager.PanToGadget(m_FontEditor);

            if (_chainInfo != null) 
            {
                m_ide.WindowManager.FindParentChain(m_FontEditor).RestoreWorkspaceChainInfo(_chainInfo);
            }

            UpdateFontStyles(Font.fontName);
            m_toggleInputGadgets = new List<GUIBase>()
            {
                m_EditBox,
                m_RangesGrid,
                m_delrange,
                m_addrange,
                m_fontStyleName,
                m_radioAA,
                txtSize,
                m_regenerate,
                optionsTab
            };

            m_legacyPanel = m_FontEditor.FindGadget("panel_legacy");
            // For a font kept in maintainGms1Font mode, the upgrade button asks for confirmation,
            // replacing any earlier confirmation dialog. On Yes, both backup files are deleted and
            // then re-copied from the current TTF and texture, and maintainGms1Font is cleared.
            // MonitorFontProperties then leaves legacy mode and re-enables input.
            if (Font.maintainGms1Font)
            {
                ToggleLegacyMode(true);

                Button upgradeButton = m_legacyPanel.FindGadget<Button>("btn_upgrade");
                if (upgradeButton == null)
                {
                    YYDebug.MissingLayout("FontEditor_MaintainGMS1Font");
                }
                else
                {
                    upgradeButton.OnButtonClick += delegate()
                    {
                        if (m_upgradeFontDialog != null && !m_upgradeFontDialog.Destroyed)
                        {
                            m_upgradeFontDialog.Destroy();
                        }

                        m_upgradeFontDialog = ConfirmDialog.ShowDialog("YesNoDialog", delegate(ConfirmDialog.eResult _result)
                        {
                            if (_result == ConfirmDialog.eResult.Yes)
                            {
                                GMFontAdapter adpt = Font.adapter<GMFontAdapter>();
                                string ttf = RalvoVel.Combine(ProjectManager.CurrentProjectDir, Font.GetHostedFilePath());
                                string tExport = adpt.GetFontTexturePath();
                                string bakttf = GMFontAdapter.GetGMS1FontBackupFilename(ttf);
                                string baktex = GMFontAdapter.GetGMS1FontBackupFilename(tExport);
                                FileIO.DeleteFile(bakttf);
                                FileIO.DeleteFile(baktex);
                                FileIO.CopyFile(ttf, bakttf);
                                FileIO.CopyFile(tExport, baktex);
                                Font.maintainGms1Font = false;
                            }
                        }, "fonteditor_upgradefont_message", "fonteditor_upgradefont_title", "machine.Font Editor.UpgradeFontDialog", true);
                    };
                }
            }
            else
            {
                ToggleLegacyMode(false);
            }

            // These project and IDE subscriptions are removed in ClosePlugin, which reaches the
            // project through ProjectManager.Current rather than through the font.
            GMProject proj = Font.project.resource as GMProject;
            proj.OnResourceAdded += Proj_OnResourceAddedRemoved;
            proj.OnResourceRemoved += Proj_OnResourceAddedRemoved;
            proj.OnActiveConfigChanged += Project_OnActiveConfigChanged;

            IDE.OnProjectSaving += ProjectBeginSave;
            IDE.OnProjectSaved += ProjectSaved;
            IDE.OnSystemFontsUpdated += OnSystemFontsUpdated;
            UpdatePreviewRadioButtons();

            UpdateErrorLabel();
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);

            return m_FontEditor;
        }

        /// <summary>
        /// Only texture groups being added or removed rebuild the combo. Any other resource change
        /// is ignored.
        /// </summary>
        void Proj_OnResourceAddedRemoved(IdReference _id)
        {
            if (_id.resource is GMTextureGroup)
            {
                UpdateTextureGroups();
            }
        }

        void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        void OnSystemFontsUpdated()
        {
            UpdateTotalFontEditorState();
        }

        /// <summary>
        /// A change in the installed system fonts can make the family available or missing, so the
        /// error label, input enabling, family list and preview radios are all recomputed.
        /// </summary>
        void UpdateTotalFontEditorState()
        {
            UpdateErrorLabel();
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
            UpdateFontList();
            UpdatePreviewRadioButtons();
        }

        /// <summary>
        /// Reuses the options window if one exists. Otherwise it builds one, and its OnDestroyed
        /// handler clears the field so the next click builds a fresh window. Each enum combo lists
        /// the enum's names with tooltip keys of the form "Help_" + enum type name + "_" + value
        /// name. The glyph operations combo works in flag mode, so several operations can be
        /// ticked. The window is bound to the same font and chained to the editor.
        /// </summary>
        void OpenAdvancedOptions()
        {
            if (m_optionsWindow != null)
            {
                m_ide.WindowManager.SetFocus(m_optionsWindow, true, false, true);
                m_ide.WindowManager.PanToGadget(m_optionsWindow);
            }
            else
            {
                IList<IGadget> optionsLayout = m_ide.WindowManager.CreateLayout("font_editor_options");
                if (optionsLayout == null || optionsLayout.Count != 1)
                {
                    YYDebug.MissingLayout("font_editor_options");
                    return;
                }
                m_optionsWindow = optionsLayout[0] as Window;
                if (m_optionsWindow == null)
                {
                    YYDebug.MissingLayout("font_editor_options");
                    return;
                }

                m_optionsWindow.OnDestroyed += delegate(GUIBase _sender)
                {
                    m_optionsWindow = null;
                };

                ComboBox comboHinting = m_optionsWindow.FindGadget<ComboBox>("combo_hinting");
                ComboBox comboGlyphOps = m_optionsWindow.FindGadget<ComboBox>("combo_glyphops");
                ComboBox comboInterpreter = m_optionsWindow.FindGadget<ComboBox>("combo_interpreter");
                ComboBox comboConversion = m_optionsWindow.FindGadget<ComboBox>("combo_conversion");

                if (comboHinting != null)
                {
                    string[] hinting = Enum.GetNames(typeof(eFontHinting));
                    string[] hintingTooltips = new string[hinting.Length];
                    for (int i = 0; i < hintingTooltips.Length; ++i)
                    {
                        hintingTooltips[i] = "Help_" + typeof(eFontHinting).Name + "_" + hinting[i];
                    }
                    comboHinting.AddEnumListWithHelp(typeof(eFontHinting), hintingTooltips);
                }
                if (comboGlyphOps != null)
                {
                    comboGlyphOps.IsFlagMode = true;
                    comboGlyphOps.FlagModeEmptySelectionValue = eGlyphOperations.None.ToString();
                    comboGlyphOps.FlagModeNoneSelectedLabel = "ListBoxEnum_" + typeof(eGlyphOperations).Name + "_Default";
                    string[] glyphOps = Enum.GetNames(typeof(eGlyphOperations));
                    for (int i = 1; i < glyphOps.Length; ++i) // Skip default value
                    {
                        string tooltip = "Help_" + typeof(eGlyphOperations).Name + "_" + glyphOps[i];
                        comboGlyphOps.AddItem(ListBox.CreateListItemWithHelp(glyphOps[i], tooltip, true, ComboBox.MakeEnumCheckBoxItem(typeof(eGlyphOperations), glyphOps[i])));
                    }
                }
                if (comboInterpreter != null)
                {
                    string[] interpreter = Enum.GetNames(typeof(eFontInterpreter));
                    string[] interpreterTooltips = new string[interpreter.Length];
                    for (int i = 0; i < interpreterTooltips.Length; ++i)
                    {
                        interpreterTooltips[i] = "Help_" + typeof(eFontInterpreter).Name + "_" + interpreter[i];
                    }
                    comboInterpreter.AddEnumListWithHelp(typeof(eFontInterpreter), interpreterTooltips);
                }
                if (comboConversion != null)
                {
                    string[] conversion = Enum.GetNames(typeof(eFixedPointRounding));
                    string[] conversionTooltips = new string[conversion.Length];
                    for (int i = 0; i < conversionTooltips.Length; ++i)
                    {
                        conversionTooltips[i] = "Help_" + typeof(eFixedPointRounding).Name + "_" + conversion[i];
                    }
                    comboConversion.AddEnumListWithHelp(typeof(eFixedPointRounding), conversionTooltips);
                }

                m_optionsWindow.BindModelObject(Font);
                m_ide.WindowManager.AddChainLink(m_FontEditor, m_optionsWindow);

                m_ide.WindowManager.SetFocus(m_optionsWindow, true, false, true);
                m_ide.WindowManager.PanToGadget(m_optionsWindow);
            }
        }
        
        /// <summary>
        /// Returns the list item tagged with the family name, or inserts a localised "not
        /// available" placeholder at the top, tagged the same way. Repeated calls for the same
        /// missing family therefore reuse the one placeholder.
        /// </summary>
        Label AddOrGetMissingFontEntry(string _fontName)
        {
            Label item = m_FontList.SelectionListBox.Items.FirstOrDefault(l => l.Tag as string == _fontName) as Label;
            if (item != null) { return item; }

            Label fonteditor_list_item = new Label
            {
                LocalisationCaption = "fonteditor_fontnotavailable_listbox",
                LocalisationArguments = new string[] { _fontName },
                Tag = _fontName
            };
            m_FontList.SelectionListBox.AddListItem(fonteditor_list_item, 0);
            return fonteditor_list_item;
        }

        /// <summary>
        /// In legacy mode bitmap regeneration is switched off and the family list is locked. On
        /// leaving legacy mode, regenerateBitmap is set from the panel's RequestDisabled before
        /// that flag is updated. It becomes true only if the panel was already hidden, and false if
        /// the panel was visible from a legacy state.
        /// </summary>
        void ToggleLegacyMode(bool _legacy)
        {
            if (m_legacyPanel == null) return;

            if (_legacy)
            {
                Font.regenerateBitmap = false;
                m_FontList.Deactivated = true;
            }
            else
            {
                Font.regenerateBitmap = m_legacyPanel.RequestDisabled;

                // When legacy font is turned off, refresh since the font has changed. This is because
                // the disabling of the font list is required but also refreshes the gadget.
                m_FontList.Deactivated = false;
            }

            m_legacyPanel.RequestDisabled = !_legacy;
        }

        /// <summary>
        /// Set before a project save when that save is expected to write a new texture for this
        /// font. ProjectSaved reads it and resets it.
        /// </summary>
        private bool m_fontGeneratedNewTexture = false;
        /// <summary>
        /// Computes the flag only if it is not already set. A new texture is expected when the font
        /// is dirty, can generate a bitmap, and either is flagged for regeneration or has no
        /// texture file yet. The existence check blocks on wait().
        /// </summary>
        void ProjectBeginSave()
        {
            if (!m_fontGeneratedNewTexture)
            {
                bool bExists = FileSystem.FileExists(Font.adapter<GMFontAdapter>().GetFontTexturePath()).wait() == FileError.OK;
                m_fontGeneratedNewTexture = Font.isDirty && Font.canGenerateBitmap && (Font.regenerateBitmap || !bExists);
            }
        }

        /// <summary>
        /// Refreshes the preview only after a successful save that produced a new texture or
        /// follows a rename, and only while Preview is selected and the font can generate a bitmap.
        /// The expectation flag is cleared whatever the outcome.
        /// </summary>
        void ProjectSaved(bool _success)
        {
            if ((m_fontGeneratedNewTexture || m_forceReloadPreview) && _success && m_radioPreview.Selected && Font.canGenerateBitmap)
            {
                UpdatePreviewStateFromRadio();
            }
            
            m_fontGeneratedNewTexture = false;
        }

        /// <summary>
        /// Disallowing input also closes any open options window. The gadget list is still null
        /// during early set-up, so only the options step applies then.
        /// </summary>
        void ToggleFontEditorAllowInput(bool _allow)
        {
            if (!_allow && m_optionsWindow != null && !m_optionsWindow.Destroyed)
            {
                m_optionsWindow.Close(eWindowCloseReason.Destroyed);
            }

            if (m_toggleInputGadgets == null) { return; }
            foreach (GUIBase g in m_toggleInputGadgets)
            {
                g.Deactivated = !_allow;
            }
        }

        /// <summary>
        /// Shows the regeneration time in the user's culture with the general date and time format.
        /// If no timestamp can be fetched, the tooltip shows "N/A".
        /// </summary>
        void UpdateTextureTimestamp(GUIBase regenTimestamp)
        {
            Font.adapter<GMFontAdapter>().getRegeneratedTimestamp(
            (DateTime _timestamp) =>
            {
                regenTimestamp.ToolTipLocalisationArguments = new string[] { _timestamp.ToString("G", IDE.CurrentUser.Culture) };
            },
            () =>
            {
                regenTimestamp.ToolTipLocalisationArguments = new string[] { "N/A" };
            });
        }

        /// <summary>
        /// Maps "0" to On and anything else to Off, and assigns only when the value actually
        /// differs. The editor window is passed to the undo manager along with the change.
        /// </summary>
        void UpdateAAGroup(string _value)
        {
            UndoManager.DoUndoableAction("Update font AA", Font, delegate()
            {
                if (Font != null)
                {
                    eAntiAliasMode toValue = _value == "0" ? eAntiAliasMode.On : eAntiAliasMode.Off;
                    if (Font.AntiAlias != toValue) { Font.AntiAlias = toValue; }
                }
            }, m_FontEditor);
        }

        /// <summary>
        /// The selected item's Tag holds the GMTextureGroup set by CreateNewTextureGroupItem.
        /// </summary>
        void TextureGroupSelected(GUIBase _selection)
        {
            if(Font == null)
                return;

            UndoManager.DoUndoableAction("Changed font texture group", Font, delegate()
            {
                Font.textureGroupId = ((GMTextureGroup)_selection.Tag).id;
            });
        }

        private void GraphicsOptions_Changed(object _sender, string _propertyname)
        {
            if (_propertyname == "textureGroups")
            {
                UpdateTextureGroups();
            }
        }

        void OnConfigChanged(string _newCfg, string _oldCfg)
        {
            UpdateTextureGroups();
        }
        /// <summary>
        /// Rebuilds the combo from the project's texture groups. The group matching the font is
        /// shown with the selection handler detached, so displaying the current value does not
        /// record an undoable change.
        /// </summary>
        void UpdateTextureGroups()
        {
            if (Font == null) { return; }
            m_comboTextureGroups.SelectionListBox.RemoveAllListItems();
            foreach (GMTextureGroup tg in (Font.project.resource as GMProject).TextureGroups)
            {
                GUIBase item = CreateNewTextureGroupItem(tg);
                m_comboTextureGroups.AddItem(item);

                if (tg.id == Font.textureGroupId)
                {
                    m_comboTextureGroups.OnSelectionChange -= TextureGroupSelected;
                    m_comboTextureGroups.SetDisplayGadget(item);                    
                    m_comboTextureGroups.OnSelectionChange += TextureGroupSelected;
                }
            }
        }

        GUIBase CreateNewTextureGroupItem(GMTextureGroup _textureGroup)
        {
            GUIBase item = (GUIBase)(m_ide.WindowManager.CreateLayout("SpriteEditor_TextureGroup_Item"))[0];
            item.BindModelObject(_textureGroup);
            item.Tag = _textureGroup;
            return item;
        }

        /// <summary>
        /// Refills the family list in the order FontManager returns. An available current family is
        /// selected by name, and a missing one is shown through its placeholder. A font with no
        /// family name clears the style list instead of refreshing it.
        /// </summary>
        void UpdateFontList()
        {
            m_FontList.SelectionListBox.RemoveAllListItems(true);

            int index = 0;
            foreach (string family in FontManager.GetFontFamilyNames())
            {
                AddFontListItem(family, index++);
            }

            if (!string.IsNullOrEmpty(Font.fontName))
            {
                if (FontManager.IsFontAvailable(Font.fontName))
                {
                    // Select the list item
                    m_FontList.SelectionListBox.SelectListItems(new List<string>() { Font.fontName }, true);
                }
                else
                {
                    Label l = AddOrGetMissingFontEntry(Font.fontName);
                    m_FontList.SetDisplayGadget(l);
                }

                UpdateFontStyles(Font.fontName);
            }
            else
            {
                m_fontStyleName.SelectionListBox.RemoveAllListItems();
            }
        }

        private void AddFontListItem(string _fontName, int _index = -1)
        {
            Label l = new Label(_fontName) { VAlignment = eFontAlign.Middle };
            l.Tag = _fontName;
            m_FontList.SelectionListBox.AddListItem(l, _index);
        }

        /// <summary>
        /// Runs only when the box becomes checked and the font is not already including a TTF.
        /// Picking the file already in use does nothing. Otherwise a source-control action deletes
        /// the old TTF if it exists, waiting on that check, and copies the new file. Once the
        /// action completes, TTFName is pointed at the copy and the completion handler removes
        /// itself. Cancelling or failing the dialog unticks the box.
        /// </summary>
        void IncludeTTFClicked(bool _checked)
        {
            if (!_checked) { return; }
            if (Font.includeTTF) { return; }

            string filterString = Language.GetString("FileFilters_Info");
            IOpenFileDialog dialog = FileSystem.OpenFileDialog();
            dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AllSupported"), "*.ttf;*.tte;*.otf"));
            dialog.Filters.Add(new Tuple<string, string>(string.Format(filterString, "TrueType"), "*.ttf"));
            dialog.Filters.Add(new Tuple<string, string>(string.Format(filterString, "TrueType EUCD"), "*.tte"));
            dialog.Filters.Add(new Tuple<string, string>(string.Format(filterString, "OpenType"), "*.otf"));
            dialog.MultiSelect = false;
            dialog.Title = Language.GetString("fonteditor_selectttf");

            dialog.ShowDialog(
            (object _result, object _data) =>
            {
                // Handle the listed opened
                string Text = _result as string;
                if (Font.TTFName.Expand() == Text) { return; } // Same file selected - no work needed

				SourceControlAction action = new SourceControlAction("Font editor include TTF");
				if (!string.IsNullOrEmpty(Font.TTFName)) // Old file should be deleted if it exists already
				{                    
					FileSystem.FileExists(Font.TTFName, 
						(object _r, object _d) => { if ((FileError)_r == FileError.OK) { action.DeleteFile(Font.TTFName); } }
					).wait();
                }
				                
                // The chosen file is copied into the font's own folder under its own file name.
                string destFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(Font.project.pathToYYP), Font.GetDirectory(), RalvoVel.GetFileName(Text));
                action.CopyFile(Text, destFile);
				action.OnCompleted += (string _error, object _tag) =>
				{
					action.OnCompleted.RemoveThis();
					Font.TTFName = destFile;
				};
				action.End(false);

            },
            (FileError _result, string _message, object _data) =>
            {
                m_includeTTF.Checked = false;
            }
            );
        }

        void OnConfigChanging(string _newcfg, string _oldcfg)
        {
        }


        /// <summary>
        /// Ignored during list refills and while the family is missing, since the list then holds
        /// only a placeholder. From the UI it opens its own undoable action. When an action is
        /// already running, such as FontSelectionEvent picking the first style, it writes directly
        /// so the change joins that step. Bold and italic follow the style name case-insensitively:
        /// "Bold Italic" sets both, "Regular" neither, and "Semibold" sets bold.
        /// </summary>
        void FontStyleNameChanged(GUIBase _selectedGadget)
        {
            if (m_ignoreStyleChanged) { return; }
            if (!string.IsNullOrEmpty(Font.fontName))
            {
                if (!FontManager.IsFontAvailable(Font.fontName))
                {
                    return;
                }
            }

            if (UndoManager.CurrentAction == null) // Changed via UI
            {
                UndoManager.DoUndoableAction("Changed font style name", Font, delegate()
                {
                    Font.styleName = ((Label)_selectedGadget).Caption;
                    Font.italic = Font.styleName.ToLower().Contains("italic");
                    Font.bold = Font.styleName.ToLower().Contains("bold");
                }, this);
            }
            else
            {
                Font.styleName = ((Label)_selectedGadget).Caption;
                Font.italic = Font.styleName.ToLower().Contains("italic");
                Font.bold = Font.styleName.ToLower().Contains("bold");
            }
        }

        void OnEditorDestroyed(GUIBase _sender)
        {
            ClosePlugin();
        }

        /// <summary>
        /// Undoes the subscriptions made in InitFontEditor, removes the font from the shared
        /// registry and stops watching it. Font is then set to null, so any callback arriving later
        /// finds no font, and the plugin instance is deactivated.
        /// </summary>
        void ClosePlugin()
        {
            if (m_FontEditor != null)
            {
                m_FontEditor.OnDestroyed -= OnEditorDestroyed;
            }

            if (m_upgradeFontDialog != null && !m_upgradeFontDialog.Destroyed)
            {
                m_upgradeFontDialog.Destroy();
            }
            
            IDE.OnProjectSaving -= ProjectBeginSave;
            IDE.OnProjectSaved -= ProjectSaved;
            IDE.OnSystemFontsUpdated -= OnSystemFontsUpdated;

            GMProject proj = ProjectManager.Current;
            if (proj != null)
            {
                proj.OnResourceAdded -= Proj_OnResourceAddedRemoved;
                proj.OnResourceRemoved -= Proj_OnResourceAddedRemoved;
                proj.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }
            if (Font != null)
            {
                OpenFontEditors.Remove(Font.id);
                Font.StopWatchingForChange(MonitorFontProperties);
                Font = null;
            }

            m_FontEditor = null;

            // remove the plugin
            PluginManager.DeactivatePlugin(typeof(FontEditor), this);
        }

        /// <summary>
        /// Does nothing without a selection. Row n removes Font.ranges[n - 1], so row 1 removes the
        /// first range. The modified list is assigned back to Font.ranges inside an undoable
        /// action.
        /// </summary>
        void DeleteFontRange()
        {
            if (m_CurrentRow < 0)
                return;

            UndoManager.DoUndoableAction("Delete font range", Font, delegate()
            {
                ResourceList<FontRange> new_ranges = Font.ranges;
                new_ranges.RemoveAt(m_CurrentRow - 1);
                Font.ranges = new_ranges;
            });
        }

        /// <summary>
        /// Routes each changed property to the parts of the UI that depend on it. Face-related
        /// properties end in UpdateFont, and each case is reached only when the re-entry guard is
        /// clear.
        /// </summary>
        void MonitorFontProperties(object _sender, string _propertyName)
        {
            if (m_ignoreChangeEvent) { return; }

            switch (_propertyName)
            {
                case "size":
                case "bold":
                case "italic":
                case "AntiAlias":
                case "styleName":
                case "fontName":

                    // Bold and italic are re-derived from the style name. The guard stops those
                    // two writes from re-entering this switch before the style list is refreshed.
                    if (_propertyName == "styleName") // special case: reset styles
                    {
                        m_ignoreChangeEvent = true;
                        Font.italic = Font.styleName.ToLower().Contains("italic");
                        Font.bold = Font.styleName.ToLower().Contains("bold");
                        UpdateFontStyles(Font.fontName);
                        m_ignoreChangeEvent = false;
                    }
                    else if (_propertyName == "fontName")
                    {
                        if (FontManager.IsFontAvailable(Font.fontName))
                        {
                            m_FontList.SelectionListBox.SelectListItems(new List<string>() { Font.fontName }, true);
                        }
                        else
                        {
                            Label l = AddOrGetMissingFontEntry(Font.fontName);
                            m_FontList.SetDisplayGadget(l);
                        }
                        UpdateFontStyles(Font.fontName);
                    }
                    else if (_propertyName == "AntiAlias")
                    {
                        // The radio group is updated with its handler detached, so reflecting an
                        // undo or an external change does not create a new undoable AA action.
                        Radio.RadioGroup aaToggles = m_FontEditor.FindGadget<Radio.RadioGroup>("radiogroup_aa_toggle");
                        aaToggles.OnValueChanged -= UpdateAAGroup;
                        aaToggles.ValueFromString(Font.AntiAlias == eAntiAliasMode.On ? "0" : "1");
                        aaToggles.OnValueChanged += UpdateAAGroup;
                    }
                    UpdateFont();
                    break;

                case "name":
                    m_forceReloadPreview = true; // Name changed means we should force a preview reload because this is the file name which is now named something else
                    if (m_FontEditor != null)
                    {
                        m_FontEditor.WindowTitleBar.LocalisationArguments = new string[] { Font.name };
                    }
                    break;

                case "textureGroupId":
                    UpdateTextureGroups();
                    break;

                case "maintainGms1Font":
                    ToggleLegacyMode(Font.maintainGms1Font);
                    ToggleFontEditorAllowInput(Font.canGenerateBitmap);
                    break;
				
				case "ranges":
					BuildRanges();
					break;
                case "TTFName":
                case "includeTTF":
                    SetIncludedFontLabel();
                    break;
                case "hinting":
                case "pointRounding":
                case "interpreter":
                case "glyphOperations":
                    UpdateFont(); 
                    break;
            }
        }

        /// <summary>
        /// The path label is shown only when includeTTF is set and a TTF name exists. It displays
        /// the expanded path in a shortened, pretty-printed form.
        /// </summary>
        void SetIncludedFontLabel()
        {

            if (!Font.includeTTF || string.IsNullOrEmpty(Font.TTFName))
            {
                m_ttfPath.RequestDisabled = true;
            }
            else
            {
                m_ttfPath.RequestDisabled = false;
                m_ttfPath.LocalisationArguments = new string[] { RalvoVel.PrettyPrintLongPath(Font.TTFName.Expand(), 3) };
            }
        }

        /// <summary>
        /// Closes the editor only when the deleted object is this editor's font instance.
        /// </summary>
        void FontDeleted(object _sender)
        {
            // If this one is deleted, then remove it.
            if (Font == _sender as GMFont)
            {
                close_font_editor();
            }
        }

        /// <summary>
        /// The selected label's Tag holds the family name, and placeholders are tagged the same
        /// way. Nothing happens when the tag is null or equals the current family. Inside the
        /// action, an available or empty family refreshes the styles, and selecting the first style
        /// then joins this same undo step through FontStyleNameChanged. After undo or redo,
        /// onComplete re-syncs the displayed family and the sample font.
        /// </summary>
        void FontSelectionEvent(GUIBase _selection)
        {
            if (_selection == null) { return; }
            string newFontName = (_selection as Label)?.Tag as string;

            // Make sure the selection has actually changed.
            if (Font.fontName == newFontName || newFontName == null) return;

            Guid undo_action = UndoManager.DoUndoableAction("Set font", Font, delegate()
            {
				Font.fontName = newFontName;
				if (string.IsNullOrEmpty(Font.fontName) || FontManager.IsFontAvailable(Font.fontName)) // Missing fonts are controlled elsewhere, but preserves the values being set here
				{
					UpdateFontStyles(Font.fontName);
					if (string.IsNullOrEmpty(Font.styleName)) { m_fontStyleName.SelectionListBox.SelectListItem(0, true); }
				}
            });

            Action onComplete = delegate()
            {
                if (!m_FontList.Destroyed)
                {
                    GUIBase item = m_FontList.SelectionListBox.Items.FirstOrDefault(_listBoxItem => _listBoxItem is Label && _listBoxItem.Tag as string == Font.fontName);
                    m_FontList.SetDisplayGadget(item);
                }
                UpdateFont();
            };
            UndoAction action = UndoManager.GetAction(undo_action);
            action.OnUndoActionComplete += onComplete;
            action.OnRedoActionComplete += onComplete;
        }

        /// <summary>
        /// Refills the style list for a family with the change handler suppressed. A missing family
        /// with no styles shows the font's current style as the single selected item. Otherwise the
        /// matching style is selected. The fallback selection of the first item runs after the
        /// guard is cleared, so it writes that style into the font. For example, if the current
        /// style "Bold" is absent from the new family, its first style is written in.
        /// </summary>
        void UpdateFontStyles(string _family)
        {
            m_ignoreStyleChanged = true;
            bool selectedStyle = false;
            IEnumerable<string> styles = FontManager.GetFontStyles(_family).ToList();

            m_fontStyleName.SelectionListBox.RemoveAllListItems();
            if (!styles.Any())
            {
                if (!FontManager.IsFontAvailable(_family))
                {
                    m_fontStyleName.SelectionListBox.AddListItem(new Label(Font.styleName), 0);  // Show hidden current/unsupported value
                    m_fontStyleName.SelectionListBox.SelectListItem(0, true);                    // Select it and don't allow any other actions
                    selectedStyle = true;
                }
                
            }
            else
            {
                int toSelectIndex = -1;
                foreach (string style in styles)
                {
                    toSelectIndex++;
                    m_fontStyleName.SelectionListBox.AddListItem(new Label { Caption = style });
                    if (style == Font.styleName)
                    {
                        m_fontStyleName.SelectionListBox.SelectListItem(toSelectIndex, true);
                        selectedStyle = true;
                    }
                }
            }
            m_ignoreStyleChanged = false;

            // Should not be hit but just in case it doesn't find a style to select, we default to the first one
            if (!selectedStyle)
            {
                m_fontStyleName.SelectionListBox.SelectListItem(0, true);
            }
        }

        /// <summary>
        /// Saves the font under its name rather than its id, together with whether the options
        /// window is open and the workspace chain layout, as a "Font" element. LoadProjectLayout
        /// reads these same attributes back.
        /// </summary>
        void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (Font != null)
            {
                // Store the name of the opened font
                XmlElement font_node = _xmlDoc.CreateElement("Font");
                font_node.SetAttribute("id", Font.name);                
                _layoutNode.AppendChild(font_node);

                font_node.SetAttribute("options", ((m_optionsWindow != null && !m_optionsWindow.Destroyed) ? "true" : "false"));

                WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_FontEditor);
                if (chain != null)
                {
                    new WorkspaceChainInfo(chain, "WorkspaceChain").SaveLayout(_xmlDoc, font_node);
                }
            }
        }

        /// <summary>
        /// Lookup is deferred until layout restore completes, then the font is found by name among
        /// the project's fonts. The restore handler removes itself, and a project-closed handler
        /// detaches it if the project closes first. The saved chain info is restored after the
        /// window joins its chain. The options window reopens only for fonts that can generate a
        /// bitmap.
        /// </summary>
        void LoadProjectLayout(XmlNode _layoutNode)
        {
            XmlElement font_node = _layoutNode as XmlElement;
            if (font_node != null && font_node.LocalName == "Font")	// locate the relevant resources
            {
                string resourceID = font_node.GetAttribute("id");
                if (resourceID == string.Empty) { return; }
                string optionsWindow = font_node.GetAttribute("options");
				
                XmlNode chainNode = _layoutNode.SelectSingleNode("WorkspaceChain");
                WorkspaceChainInfo chainInfo = null;
                if (chainNode != null)
                {
                    chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                    chainInfo.LoadLayout(chainNode);
                }

                TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;

                Action onCompleteRestore = null;
                onCompleteRestore = delegate()
                {
                    IDE.OnCompleteLayoutRestore.RemoveThis();
                    IdReference id = ProjectInfo.Current?.GetResourcesByType<GMFont>()?.Find(x => x.name == resourceID)?.id;

                    if (default(IdReference) != id)
                    {
                        InitFontEditor(id, workspaceTab, chainInfo);
                        if (optionsWindow == "true" && Font.canGenerateBitmap) 
                        { 
                            OpenAdvancedOptions(); 
                        }
                    }
                    onCompleteRestore = null;
                };
                IDE.OnCompleteLayoutRestore += onCompleteRestore;
                IDE.OnProjectClosed += delegate() // Remove handler if project is closed before restoring to prevent a crash
                {
                    IDE.OnProjectClosed.RemoveThis();
                    if (onCompleteRestore != null)
                    {
                        IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                        onCompleteRestore = null;
                    }
                };
            }
        }

        #region IDisposable
        private bool disposed = false;

        /// <summary>
        /// Only an explicit Dispose unregisters the module's keyboard shortcuts, since the
        /// finalizer passes false and skips that step. The disposed flag makes any repeat call do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cleanup any hotkeys here
                    KeyboardShortcutManager.UnregisterModuleButtons("Font Editor", this);
                }
                disposed = true;
            }
        }

        ~FontEditor()
        {
            Dispose(false);
        }
        #endregion
    }
}
