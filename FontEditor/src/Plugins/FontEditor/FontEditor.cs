/*
 * Provides the IDE window for editing a font resource: choosing family and style, anti-aliasing,
 * the character ranges baked into the texture, texture group, included TTF, SDF and advanced glyph
 * options, and previewing either sample text or the generated texture. Initialise decides from its
 * first parameter whether to restore a saved layout, follow a bookmark or open fonts, and
 * InitFontEditor builds the window, binds it to the GMFont and subscribes to font, project and IDE
 * events. Changes come back mostly through MonitorFontProperties, which reacts to property names
 * by rebuilding ranges, style lists and previews; user edits go through UndoManager, so undo and
 * redo raise the same notifications. A static dictionary maps each open font to its editor so a
 * font is opened once, and ClosePlugin undoes the subscriptions and removes the entry. The range
 * dialog collects characters into m_rangeString, which CreateRanges merges with the existing
 * ranges into sorted runs of consecutive code points.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.Resources;
using System.Linq;
using System.Xml;
using SolbeTec.Graphics;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.User.UserPrefs;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Radio;

namespace SolbeTec.Plugins.FontEditor
{
    /// <summary>
    /// Registers the class as a plugin module under a display name and description; each instance
    /// holds one Font and the window built for it.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Font Editor", "Add and edit fonts and their settings")]
    public class FontEditor : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {

        /// <summary>
        /// Cached preferences, loaded in PluginInitialised and replaced by OnPrefsChange when a
        /// setting under the editor's prefix changes; null after Unload.
        /// </summary>
        public static FontEditorPreferences Preferences;

        /// <summary>
        /// Maps each font resource to the editor showing it, shared by all instances.
        /// InitFontEditor adds the entry with Dictionary.Add, which throws on a duplicate key, so
        /// callers check TryGetValue first; ClosePlugin removes it, and Unload sets the map to null
        /// until Initialise recreates it.
        /// </summary>
        private static Dictionary<GMFont, FontEditor> OpenFontEditors = new Dictionary<GMFont, FontEditor>();

        /// <summary>
        /// Combo box listing the project's texture groups; each item's Tag holds the GMTextureGroup
        /// it stands for.
        /// </summary>
        private ComboBox m_comboTextureGroups;

        /// <summary>
        /// Styleable holder for the colour of a selected range bar, created once per editor window
        /// in InitFontEditor.
        /// </summary>
        public class FontRangeColour
        {
            /// <summary>
            /// Exposed to the style system through the CSS attribute under the key range_colour.
            /// </summary>
            [CSS("range_colour", "Colour of the bar of a selected font range")]
            public Colour SelectedRangeColour { get; set; }

            public FontRangeColour()
            {
                // The built-in default is assigned first so that the StyleManager registration
                // below comes after it.
                SelectedRangeColour = new Colour(0xff404040);
                StyleManager.Set(this, "font_range_selection");
            }
        }

        #region Bookmarks
        /// <summary>
        /// Bookmark that remembers which font an editor showed. Equality compares only the font
        /// reference; InitFontEditor separately matches active bookmarks to a window by comparing
        /// _fontId with the editor's Font.
        /// </summary>
        public class FontBookmark : Bookmark, IEquatable<FontBookmark>
        {
            private GMFont m_fontId;
            /// <summary>
            /// The setter passes the value through the base class's Preprocess and keeps it only if
            /// the result is a GMFont, storing null otherwise, which GetBookmark treats as a font
            /// that cannot be shown.
            /// </summary>
            public GMFont _fontId { get { return m_fontId; } set { m_fontId = Preprocess(value) as GMFont; } }

            /// <summary>
            /// Returns the stored font, or null when none was kept.
            /// </summary>
            public override ResourceBase InspectableResource { get { return m_fontId; } }

            public override bool Equals(object obj)
            {
                // Casting with as makes any non-FontBookmark compare unequal before the typed
                // overload is used.
                FontBookmark bmDestination = obj as FontBookmark;

                // If parameter is null, return false.
                if (bmDestination == null)
                    return false;

                // Return true if the fields match:
                return Equals(bmDestination);
            }

            public override int GetHashCode()
            {
                // The hash derives from the font reference alone, matching Equals, which also
                // compares only the font.
                return m_fontId.GetHashCode().GetHashCode();
            }

            /// <summary>
            /// Typed equality: null is unequal, the same instance is equal, otherwise equal only
            /// when both refer to the same GMFont by ==, so gadget and owner never take part.
            /// </summary>
            public bool Equals(FontBookmark _rhs)
            {
                // If parameter is null, return false.
                if (_rhs == null)
                {
                    return false;
                }

                // Optimization for a common success case.
                if (ReferenceEquals(this, _rhs))
                {
                    return true;
                }

                // Return true if the fields match:
                if (m_fontId == _rhs.m_fontId)
                {
                    return true;
                }

                return false;
            }
        }
        #endregion

        #region IProvideIDE_Members
        /// <summary>
        /// Module package handed in through Initialise; null until then.
        /// </summary>
        public ModulePackage Package
        {
            get { return m_ide; }
        }

        /// <summary>
        /// Read through IDE on every access; InitFontEditor checks it for null before applying
        /// active bookmarks.
        /// </summary>
        private IBookmarkManager BookmarkManager { get { return IDE.BookmarkManager; } }

        /// <summary>
        /// Closes the editor window with a Cancel reason; the window's OnCloseBegin handler then
        /// runs ClosePlugin. Does nothing once m_FontEditor has been cleared.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("close_font_editor", "close_project_layout",
           "Close script editor", "function", null)]
        public void close_font_editor()
        {
            if (m_FontEditor != null)
                m_FontEditor.Close(eWindowCloseReason.Cancel);
        }

        /// <summary>
        /// Builds a bookmark for the current font, pointing at the focused gadget or, when none has
        /// focus, the active window. The bookmark is only returned, not registered here.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("set_bookmark", "",
            "Set a bookmark", "function", null)]
        public FontBookmark SetBookmark()
        {
            FontBookmark bookmark = new FontBookmark()
            {
                _gadget = (m_ide.WindowManager.ActiveGadget != null ? m_ide.WindowManager.ActiveGadget : m_ide.WindowManager.ActiveWindow),
                _owner = this,
                _fontId = Font
            };

            return bookmark;
        }

        /// <summary>
        /// Opens or focuses the editor for a bookmarked font. When another instance already shows
        /// the font, that window is focused and this instance is deactivated; otherwise this
        /// instance builds the window in the current workspace. In both cases the bookmark is
        /// re-owned by the window's owner and update_bookmark is run so it points at the live
        /// editor.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            FontBookmark fyrb = _bookmark as FontBookmark;
            // Bookmarks of other types are ignored.
            if (fyrb == null)
            {
                return;
            }

            FontEditor theEditor;
            Window newWindow;
            if (fyrb._fontId != null && OpenFontEditors.TryGetValue(fyrb._fontId, out theEditor))
            {
                newWindow = theEditor.m_FontEditor;

                m_ide.WindowManager.SetFocus(newWindow, true);
                m_ide.WindowManager.PanToGadget(newWindow);

                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                TabItem tab = m_ide.WindowManager.CurrentWorkspace;
                GMFont fontResource = fyrb._fontId;

                if (fontResource == null)
                {
                    // This font does not exist and so we cannot display it.
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }

                newWindow = InitFontEditor(fontResource, tab);
            }

            fyrb._owner = newWindow.Owner;
            Command.execute("update_bookmark", fyrb);
        }
        #endregion IProvideIDE_Members

        #region Private_Members
        /// <summary>
        /// Module package given to Initialise; its window manager is used for every window this
        /// editor opens.
        /// </summary>
        private ModulePackage m_ide;
        /// <summary>
        /// Main editor window; set in InitFontEditor and cleared in ClosePlugin, and
        /// close_font_editor and the name-change handler test it for null.
        /// </summary>
        private Window m_FontEditor = null;
        /// <summary>
        /// Range dialog window; reset to null when a new editor is built and replaced each time
        /// CreateRangeDialog opens one.
        /// </summary>
        private Window m_FontRangeEditor = null;
        private ComboBox m_FontList = null;
        private ComboBox m_fontStyleName = null;
        /// <summary>
        /// Set while UpdateFontStyles repopulates the style combo so FontStyleNameChanged ignores
        /// the selections that causes.
        /// </summary>
        private bool m_ignoreStyleChanged = false;
        /// <summary>
        /// Sample-text box whose face settings UpdateFont keeps in step with the font.
        /// </summary>
        private MultiLineTextBox m_EditBox = null;
        /// <summary>
        /// Text box in the range dialog; null until the dialog is first created and possibly
        /// destroyed later, so users check Destroyed.
        /// </summary>
        private MultiLineTextBox m_RangeEditBox = null;
        /// <summary>
        /// Characters chosen in the range dialog, kept without the glyph filtering and length cap
        /// SetRangeText applies to the display; this is what CreateRanges merges on confirm.
        /// </summary>
        private string m_rangeString = "";
        /// <summary>
        /// Font being edited; null before InitFontEditor and after ClosePlugin.
        /// </summary>
        public GMFont Font = null;

        /// <summary>
        /// Sample labels, one per range row, rebuilt by BuildRanges and re-fonted by UpdateFont.
        /// </summary>
        List<Label> CharList = null;
        /// <summary>
        /// Checked by the Add Range button and shortcut; cleared when the range dialog begins
        /// closing.
        /// </summary>
        private bool m_NewRangeDialogOpen = false;
        /// <summary>
        /// Stops CreateRangeDialog from opening a second dialog; cleared when the dialog finishes
        /// closing.
        /// </summary>
        private bool RangeOpen = false;
        /// <summary>
        /// Set while MonitorFontProperties itself triggers a style rebuild, so re-entrant
        /// notifications are dropped.
        /// </summary>
        private bool m_ignoreChangeEvent = false;
        /// <summary>
        /// List showing one row per font range; each row's Tag is its FontRange, which
        /// DeleteFontRange reads back.
        /// </summary>
        private ListBox m_rangesListBox = null;

        private Label m_ttfPath;

        private Label m_missingFontItem = null;

        private Button m_regenerate = null;
        private Button m_addrange = null;
        private Button m_delrange = null;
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
        /// Remembers that sample preview was forced off because the family was not available, so
        /// UpdatePreviewRadioButtons can restore it once the family is available again.
        /// </summary>
        private bool m_switchedPreviewForUser = false;
        private GUIBase m_legacyPanel;
        /// <summary>
        /// Set on rename so the next preview refresh reloads the image even if the path is
        /// unchanged; cleared by UpdatePreviewTexture on every outcome.
        /// </summary>
        private bool m_forceReloadPreview = false;
        /// <summary>
        /// Advanced options window, at most one per editor; reset to null when it is destroyed.
        /// </summary>
        private Window m_optionsWindow;
        private Label m_noPreviewLabel;

        /// <summary>
        /// The label that displays the last regen time
        /// </summary>
        private GUIBase m_regenTimeStamp;

        /// <summary>
        /// Use this to toggle all the editor stuff when the font is a GMS1 font.
        /// </summary>
        private IList<GUIBase> m_toggleInputGadgets;

        /// <summary>
        /// The style for the editor
        /// </summary>
        private FontRangeColour FontEditorColours;

        /// <summary>
        /// Shows the bounds in the numeric boxes and replaces m_rangeString with every code point
        /// from _start to _end inclusive, skipping those below 32. For example 48 to 57 yields ten
        /// characters, while 0 to 40 yields only the nine from 32 to 40. Display then goes through
        /// SetRangeText.
        /// </summary>
        private void SetRange(int _start, int _end, MultiLineTextBox _EditBox,
                                    NumericTextBox _StartRange, NumericTextBox _EndRange)
        {
            _StartRange.Text = _start.ToString();
            _EndRange.Text = _end.ToString();
            StringBuilder rangedisplaystring = new StringBuilder();

            for (int c = _start; c <= _end; c++)
            {
                if (c >= 32)
                {
                    rangedisplaystring.Append((char)c);
                }
            }

            m_rangeString = rangedisplaystring.ToString();
            SetRangeText(m_rangeString);
        }

        /// <summary>
        /// Cap on characters shown for one range, both in the range dialog and in each row of the
        /// ranges list.
        /// </summary>
        const int MAX_RANGE_LENGTH = 512;
        #endregion Private_Members

        #region Private_Methods

        /// <summary>
        /// Keeps m_rangeString equal to whatever the user types in the range box; SetRangeText
        /// detaches this handler while it writes filtered text.
        /// </summary>
        private void OnRangeTextChanged(string _text)
        {
            if(m_RangeEditBox != null)
            {
                m_rangeString = m_RangeEditBox.Text;
            }
        }

        /// <summary>
        /// Displays characters in the range box, keeping only those its own DPI font has a glyph
        /// for and stopping once 512 are kept, with a localised note appended. The text-changed
        /// handler is removed first because the filtered, capped text would otherwise be copied
        /// back into m_rangeString and drop characters; it is reattached afterwards. Does nothing
        /// before the dialog exists or after it is destroyed.
        /// </summary>
        private void SetRangeText(string _text)
        {
            if(m_RangeEditBox != null && !m_RangeEditBox.Destroyed)
            {                
                m_RangeEditBox.OnTextChanged.Remove(OnRangeTextChanged);

                FontTTFforDPI dpiFont = m_RangeEditBox.StyleConfig.DpiFont;

                var stringBuilder = new StringBuilder();
                foreach (char c in _text)
                {
                    if (dpiFont.GetGlyph(c) != null)
                    {
                        stringBuilder.Append(c);
                    }
                    if (stringBuilder.Length >= MAX_RANGE_LENGTH)
                    {
                        stringBuilder.Append(" " + Language.GetString("fonteditor_toomanyglyphs"));
                        break;
                    }
                }

                m_RangeEditBox.Text = stringBuilder.ToString();
                m_RangeEditBox.OnTextChanged.DoEveryTime(OnRangeTextChanged);
            }
        }

        /// <summary>
        /// Appends each character of _seq that is at least 32 and not yet in _lookup to
        /// m_rangeString, recording it in _lookup so repeats within one sequence or across calls
        /// sharing the lookup are added once, then refreshes the display. For input abca with an
        /// empty lookup, abc is appended.
        /// </summary>
        private void AddTextSequence(string _seq, Dictionary<char, bool> _lookup,  MultiLineTextBox _EditBox)
        {
            foreach (char c in _seq)
            {
                if (c >= 32)
                {
                    bool b = false;

                    if (!_lookup.TryGetValue(c, out b))
                    {
                        lock (_EditBox)
                        {
                            _lookup.Add(c, true);
                            m_rangeString += c;
                        }
                    }
                }
            }
            SetRangeText(m_rangeString);
        }

        /// <summary>
        /// Collects every quoted string from the given project-relative files into the range. Each
        /// file is read through FileSystem.ReadText with success and error callbacks; both count
        /// TotalFiles down and advance the shared progress bar by 1/Count, completing it when the
        /// last file reports, so a failed read still counts. One lookup is shared by all files so a
        /// character found in several files is appended once. The caller only passes a non-empty
        /// list.
        /// </summary>
        private void ScanFiles(List<string> _files, MultiLineTextBox _EditBox)
        {
            float ProgDelta = 1.0f / _files.Count, ProgTotal = 0.0f;
            int TotalFiles = _files.Count;
            m_ide.WindowManager.UpdateProgressBar("Process", 0.0f, true);
            Dictionary<char, bool> lookup = new Dictionary<char, bool>();
            foreach (string filePath in _files)
            {
                string scriptpath = RalvoVel.Combine("${project_dir}", filePath);

                string Text = "";

                FileSystem.ReadText(scriptpath, delegate (object _result, object _userData)
                {
                    Text = _result as string;

                    // Pairs double quotes left to right: each opening quote is matched with the
                    // next one, the text between becomes a sequence, and the search resumes after
                    // the closing quote. For a"b"c"d"e the pairs give b and d, and c between them
                    // is not taken.
                    int LastPos = Text.IndexOf('\"');
                    while (LastPos >= 0)
                    {
                        if (LastPos > Text.Length)
                            break;

                        int FirstPos = Text.IndexOf('\"', LastPos + 1);

                        // An unmatched final quote ends the scan of this file.
                        if (FirstPos < 0)
                            break;

                        string TestString = Text.Substring(LastPos + 1, FirstPos - LastPos - 1);

                        AddTextSequence(TestString, lookup, _EditBox);
                        LastPos = Text.IndexOf('\"', FirstPos + 1);
                    }

                    if (--TotalFiles == 0)
                    {
                        m_ide.WindowManager.CompleteProgressBar("Process");
                    }
                    else
                    {
                        m_ide.WindowManager.UpdateProgressBar("Process", ProgTotal += ProgDelta, true);
                    }

                }, delegate (FileError _result, string _message, object _userData)
                {
                    if (--TotalFiles == 0)
                    {
                        m_ide.WindowManager.CompleteProgressBar("Process");
                    }
                    else
                    {
                        m_ide.WindowManager.UpdateProgressBar("Process", ProgTotal += ProgDelta, true);
                    }
                }, 0, null, scriptpath);
            }
        }

        /// <summary>
        /// Adds every distinct character of one file, from code 32 up, to the range once the
        /// asynchronous read completes; a read error leaves the range unchanged.
        /// </summary>
        void LoadFile(string _file, MultiLineTextBox _EditBox)
        {
            Dictionary<char, bool> lookup = new Dictionary<char,bool>();

            string Text = "";
            FileSystem.ReadText(_file, delegate(object _result, object _userData){
                Text = _result as string;
                AddTextSequence(Text, lookup, _EditBox);
            }, delegate(FileError _result, string _message, object _userData){}, 0, null, _file);
        }

        /// <summary>
        /// Applies the numeric boxes as a range when both parse as integers and start is not
        /// greater than end; otherwise the current range is left as it is.
        /// </summary>
        void AddValueRange(MultiLineTextBox _EditBox, NumericTextBox _StartRange, NumericTextBox _EndRange)
        {
            int start, end;
            bool startValid = int.TryParse(_StartRange.Text, out start);
            bool endValid = int.TryParse(_EndRange.Text, out end);

            if (startValid == false || endValid == false)
            {
                return;
            }

            if (start > end)
            {
                return;
            }

            SetRange(start, end, _EditBox, _StartRange, _EndRange);
        }

        /// <summary>
        /// Opens the range dialog chained to the editor and wires its controls. Preset buttons,
        /// numeric boxes and the file and code scanners all rewrite m_rangeString, but nothing
        /// reaches the font until the Add button closes the dialog with CopyRange set, after which
        /// OnCloseComplete merges the string into Font.ranges as one undoable action. closing and
        /// CopyRange are locals captured by the handlers, so each dialog has its own pair.
        /// </summary>
        private void CreateRangeDialog()
        {
            if (RangeOpen)
                return;
            RangeOpen = true;
            bool closing = false;
            bool CopyRange = false;

            List<IGadget> range_ide = m_ide.WindowManager.CreateLayout("fonteditor_range");
            m_FontRangeEditor = range_ide[0] as Window;
            
            m_RangeEditBox = m_FontRangeEditor.FindGadget<MultiLineTextBox>("fontrange_font_textbox");
            // Runs after m_RangeEditBox is assigned so the dialog text uses the font's face, which
            // SetRangeText's glyph check then relies on.
            UpdateFont();

            Button fontrange_normal_button = m_FontRangeEditor.FindGadget<Button>("fontrange_normal_button");
            Button fontrange_digits_button = m_FontRangeEditor.FindGadget<Button>("fontrange_digits_button");
            Button fontrange_ascii_button = m_FontRangeEditor.FindGadget<Button>("fontrange_ascii_button");
            Button fontrange_letters_button = m_FontRangeEditor.FindGadget<Button>("fontrange_letters_button");
            Button fontrange_fromcode_button = m_FontRangeEditor.FindGadget<Button>("fontrange_fromcode_button");
            Button fontrange_fromfile_button = m_FontRangeEditor.FindGadget<Button>("fontrange_fromfile_button");
            NumericTextBox fontrange_start_range_box = m_FontRangeEditor.FindGadget<NumericTextBox>("fontrange_start_range");
            NumericTextBox fontrange_end_range_box = m_FontRangeEditor.FindGadget<NumericTextBox>("fontrange_end_range");
            Button fontrange_add_range_button = m_FontRangeEditor.FindGadget<Button>("fontrange_add_range");

            // The handler is attached before the current text is read so edits from here on keep
            // m_rangeString in step.
            m_RangeEditBox.OnTextChanged.DoEveryTime(OnRangeTextChanged);
            m_rangeString = m_RangeEditBox.Text;
            // Each preset replaces the whole selection rather than adding to it.
            fontrange_normal_button.OnButtonClick.DoEveryTime(
                delegate  
                {
                    SetRange(32, 127, m_RangeEditBox, fontrange_start_range_box, fontrange_end_range_box);
                }
            );

            fontrange_digits_button.OnButtonClick.DoEveryTime(
                delegate
                {
                    SetRange(48, 57, m_RangeEditBox, fontrange_start_range_box, fontrange_end_range_box);
                }
            );

            fontrange_ascii_button.OnButtonClick.DoEveryTime(
                delegate
                {
                    SetRange(32, 255, m_RangeEditBox, fontrange_start_range_box, fontrange_end_range_box);
                }
            );

            // Builds the 26 upper-case and 26 lower-case code points 65–90 and 97–122 directly;
            // the numeric boxes then show only the outer bounds 65 and 122.
            fontrange_letters_button.OnButtonClick.DoEveryTime(
                delegate
                {
                    StringBuilder rangedisplaystring = new StringBuilder();

                    for (int u = 65; u <= 90; u++)
                    {
                        rangedisplaystring.Append((char)u);
                    }
                    for (int u = 97; u <= 122; u++)
                    {
                        rangedisplaystring.Append((char)u);
                    }

                    m_rangeString = rangedisplaystring.ToString();
                    SetRangeText(m_rangeString);

                    //update the numeric textboxs
                    fontrange_start_range_box.Text = "65";
                    fontrange_end_range_box.Text = "122";
                }
            );


            fontrange_fromcode_button.OnButtonClick.DoEveryTime(
                delegate
                {
                    // Clearing the box fires OnRangeTextChanged, so m_rangeString is emptied
                    // before the project's scripts are scanned into it.
                    m_RangeEditBox.Text = "";
                var scripts = ResourcesHelper.GetProjectScriptFiles();
                    if (scripts.Count != 0)
                    {
                        ScanFiles(scripts, m_RangeEditBox);
                    }
                }
            );
            fontrange_fromfile_button.OnButtonClick.DoEveryTime(
                delegate
                {
                    GMFontAdapter.BrowseFromFile(m_FontRangeEditor, delegate(string _file)
                    {
                        // Same reset before the chosen file is read into the range.
                        m_RangeEditBox.Text = "";
                        LoadFile(_file, m_RangeEditBox);
                    });
                }
            );

            // Finishing input in either box re-applies the pair, so editing one bound recomputes
            // the whole range.
            fontrange_start_range_box.OnInputComplete.DoEveryTime(
                delegate(string _value)
                {
                    AddValueRange(m_RangeEditBox, fontrange_start_range_box, fontrange_end_range_box);
                }
            );

            fontrange_end_range_box.OnInputComplete.DoEveryTime(
                delegate(string _value)
                {
                    AddValueRange(m_RangeEditBox, fontrange_start_range_box, fontrange_end_range_box);
                }
            );
            
            fontrange_add_range_button.OnButtonClick.DoEveryTime(
                delegate
                {
                    // closing stops a second click from closing twice; CopyRange marks this close
                    // as a confirm rather than a cancel.
                    if (closing)
                        return;
                    closing = true;
                    CopyRange = true;
                    m_FontRangeEditor.Close();
                }
            );

            m_FontRangeEditor.OnCloseBegin.DoEveryTime(
                delegate
                {
                    // Any close, including a cancel, clears the open flag here.
                    closing = true;
                    m_NewRangeDialogOpen = false;
                }
            );

            m_FontRangeEditor.OnCloseComplete.DoEveryTime(
                delegate
                {
                    // Only a confirmed, non-empty selection is merged; the ranges are computed
                    // outside the undo lambda so redo applies the same list.
                    if (CopyRange && !String.IsNullOrEmpty(m_rangeString))
                    {
                        var ranges = CreateRanges(m_rangeString);
                        UndoManager.DoUndoableAction("Font range updated", Font,
                            () =>
                            {
                                if(Font!=null)
                                    Font.ranges = ranges.ToResourceList();
                            }, null
                        );
                    }
                    RangeOpen = false;
                    m_ide.WindowManager.SetFocus(m_FontEditor, true);
                    m_ide.WindowManager.PanToGadget(m_FontEditor);
                });

            // Links the dialog into the editor's workspace chain and brings it into view.
            m_ide.WindowManager.AddChainLink(m_FontEditor, m_FontRangeEditor);
            m_ide.WindowManager.SetFocus(m_FontRangeEditor, true);
            m_ide.WindowManager.PanToGadget(m_FontRangeEditor);
        }

        /// <summary>
        /// Rebuilds the ranges list, one two-column row per range: the bounds as text and a sample
        /// of its characters drawn in the font. Column 0 is then set for all rows to the widest
        /// bounds label plus 5 pixels of padding, converted back to DPI pixels, so the samples line
        /// up. Returns without clearing the list when the font has no range list.
        /// </summary>
        private void BuildRanges()
        {
            if (Font.ranges == null)
                return;

            // clear current display.
            m_rangesListBox.RemoveAllListItems();

            CharList = new List<Label>();

            float tabSize = 0;
            // 5 pixels of padding 
            float padding = 5 * m_rangesListBox.DPIPixelToScreenConversion;
            foreach (FontRange range in Font.ranges)
            {
                Grid grid = new Grid();
                grid.GridResizeMode = eGridResizeMode.ResizeGrid;
                grid.GridRowLayout = new GridLayout[1] { new GridLayout() };
                grid.GridColumnLayout = new GridLayout[2] { new GridLayout(40, eGridLayoutMode.RemainderProportion), new GridLayout(1, eGridLayoutMode.RemainderProportion) };
                grid.Left = GUIMeasurement.ZeroNativePixels;
                grid.Tag = range;

                Label rangedisplay = new Label(range.lower.ToString() + "..." + range.upper.ToString());
                rangedisplay.Left = GUIMeasurement.NativePixels(0);

                float width = 0, height = 0;
                rangedisplay.Font.FontForCurrentDPI().MeasureString(rangedisplay.Caption, out width, out height);
                tabSize = Math.Max(width + padding, tabSize);

                grid.AddChildGadget(rangedisplay, 0, 0);

                StringBuilder rangedisplaystring = new StringBuilder();

                // Caps the sample: range 32..127 gives safeLength 95 and so 96 characters, while
                // 0..1000 gives 512, so 513 characters plus the too-many note.
                int safeLength = Math.Min(range.upper - range.lower, MAX_RANGE_LENGTH);

                for (int u = range.lower; u <= range.lower + safeLength; u++)
                {
                    rangedisplaystring.Append((char)u);
                }
                if (safeLength == MAX_RANGE_LENGTH)
                {
                    rangedisplaystring.Append(" " + Language.GetString("fonteditor_toomanyglyphs"));
                }

                var chardisplay = new Label(rangedisplaystring.ToString());
                chardisplay.Left = GUIMeasurement.NativePixels(0);

                // Sample labels use the font's family and style with normal anti-aliasing, so each
                // row previews the font itself.
                chardisplay.SetFont(Font.fontName, chardisplay.Font.RequestedSize,
                                                eAntiAliasMode.Normal, 0, Font.styleName, false);
                CharList.Add(chardisplay);
                grid.AddChildGadget(chardisplay, 0, 1);


                m_rangesListBox.AddListItem(grid);
            }

            var grids = m_rangesListBox.Items.OfType<Grid>();

            float tabSizeDPI = tabSize * m_rangesListBox.ScreenToDPIPixelConversion;

            foreach (var grid in grids)
            {
                grid.GridColumnLayout[0] = new GridLayout(tabSizeDPI, eGridLayoutMode.Pixel);
            }

            // Refreshes the sample box and reapplies the face to the newly built sample labels.
            UpdateFont();
        }

        /// <summary>
        /// Merges the existing ranges with the characters of _text_to_add and returns the union as
        /// sorted runs of consecutive code points. Both sources go into one dictionary used as a
        /// set, its keys are sorted, and the loop starts a new range whenever a value is not one
        /// more than the previous. For an existing 48..50 and text holding code points 51 and 65,
        /// the set is 48,49,50,51,65 and the result is 48..51 and 65..65. The caller's non-empty
        /// check ensures at least one value.
        /// </summary>
        private List<FontRange> CreateRanges(string _text_to_add)
        {
            var chars_to_add = new Dictionary<char, bool>(4096);
            foreach (FontRange range in Font.ranges)
            {
                for (int i = range.lower; i <= range.upper; ++i)
                    chars_to_add.Add((char)i, true);
            }
            foreach (char c in _text_to_add)
            {
                bool b = false;
                if (!chars_to_add.TryGetValue(c, out b))
                {
                    chars_to_add.Add(c, true);
                }
            }

            List<int> chars_array = new List<int>(chars_to_add.Count);
            foreach (KeyValuePair<char, bool> val in chars_to_add)
            {
                chars_array.Add((int)val.Key);
            }
            chars_array.Sort();

            var new_ranges = new List<FontRange>();
            // -1 marks that no run has started yet.
            int first = -1;
            int last = -1;
            foreach (int i in chars_array)
            {
                if (first == -1)
                {
                    first = i;
                    last = i;
                }
                else if (last != (i - 1))
                {
                    new_ranges.Add(new FontRange(first, last));
                    first = i;
                }
                last = i;
            }
            // After the loop last equals the largest value, so the still-open final run is
            // appended here.
            if (last == chars_array[chars_array.Count - 1])
            {
                new_ranges.Add(new FontRange(first, last));
            }

            return new_ranges;
        }
        #endregion Private_Methods

        #region PluginFunctions
        #region Initialisation
        /// <summary>
        /// Registers the preferences type, caches the current values and watches for later changes;
        /// runs when the plugin loads.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(FontEditorPreferences));
            Preferences = PreferencesManager.Get<FontEditorPreferences>();
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);
        }

        /// <summary>
        /// Reverses PluginInitialised and closes every open editor. The values are copied with
        /// ToList because ClosePlugin removes each editor from the dictionary during the loop.
        /// </summary>
        public static void Unload()
        {
            PreferencesManager.Unregister(typeof(FontEditorPreferences));
            PreferencesManager.OnChange.Remove(OnPrefsChange);

            if (OpenFontEditors != null)
            {
                foreach (FontEditor editor in OpenFontEditors.Values.ToList())
                {
                    editor.ClosePlugin();
                }
            }

            OpenFontEditors = null;
            Preferences = null;
        }

        private static void OnPrefsChange(List<string> _settings)
        {
            // Reloads only when a changed setting's key starts with this editor's machine-level
            // prefix.
            string prefix = "machine.Font Editor";
            if (_settings.Any(_s => _s.StartsWith(prefix)))
            {
                Preferences = PreferencesManager.Get<FontEditorPreferences>();
            }
        }

        /// <summary>
        /// Chooses what to open from _ide.Params[0]: an XmlNode restores a saved layout, a
        /// FontBookmark is followed, anything else is read as a list of resources. Fonts already
        /// open elsewhere are focused; if none remain, this instance deactivates itself. The first
        /// remaining font is opened by this instance and each further one through the
        /// open_font_editor command, in the tab from Params[2] when given, else the current
        /// workspace.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            // Without parameters only the package is kept and no window is built.
            if (_ide.Params == null)
                return;

            // Recreates the shared map after Unload cleared it.
            if(OpenFontEditors==null)
                OpenFontEditors = new Dictionary<GMFont, FontEditor>();

            // Construct From Project layout file
            if (_ide.Params[0] is XmlNode)
            {
                LoadProjectLayout(_ide.Params[0] as XmlNode);
                return;
            }

            // Activating a bookmarked font must not create a duplicate editor
            if (_ide.Params[0] is FontBookmark)
            {
                GetBookmark(_ide.Params[0] as FontBookmark);
                return;
            }

            IReadOnlyList<ResourceBase> fontIds = _ide.Params[0] as IReadOnlyList<ResourceBase>;

            List<GMFont> delayedEditors = new List<GMFont>();

            foreach (GMFont fontResource in fontIds)
            {
                FontEditor existingEditor;
                if (OpenFontEditors.TryGetValue(fontResource, out existingEditor))
                {
                    m_ide.WindowManager.SetFocus(existingEditor.m_FontEditor, true);
                    m_ide.WindowManager.PanToGadget(existingEditor.m_FontEditor);
                }
                else
                {
                    delayedEditors.Add(fontResource);
                }
            }

            if(delayedEditors.Count == 0)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(FontEditor), this);
                return;
            }

            TabItem tab = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;
            if (tab == null)
                tab = m_ide.WindowManager.CurrentWorkspace;
            InitFontEditor(delayedEditors[0], tab);

            for (int i = 1; i < delayedEditors.Count; i++)
            {
                Command.execute("open_font_editor", new List<GMFont> { delayedEditors[i]}, null, tab);
            }
        }

        /// <summary>
        /// Builds the editor window for _id and wires it to the font; no editor may already be
        /// registered for the font, or the Add below throws. Gadgets are found and bound before
        /// BuildRanges and UpdateFont use them, UpdateFontList fills the list before
        /// FontSelectionEvent is attached so the initial selection records no undo step, and the
        /// input-toggle list is built after UpdateFont has run, so earlier
        /// ToggleFontEditorAllowInput calls only close options. _chainInfo, from a saved layout,
        /// restores the chain's arrangement.
        /// </summary>
        private Window InitFontEditor(GMFont _id, TabItem _workspaceTab, WorkspaceChainInfo _chainInfo = null)
        {
            Font = _id;
            OpenFontEditors.Add(Font, this);

            m_FontRangeEditor = null;

            List<IGadget> fonteditor = m_ide.WindowManager.CreateLayout("font_editor");
            m_FontEditor = fonteditor[0] as Window;

            // Lets the project layout saver call SaveProjectLayout for this window and reopen it
            // through open_font_editor.
            ProjectLayout.RegisterForSave(m_FontEditor, this, SaveProjectLayout, "open_font_editor");

            Command.execute("register_bookmark_type", this, "open_font_editor");
            if (BookmarkManager != null)
                BookmarkManager.ApplyActiveBookmarks<FontBookmark>(m_FontEditor, (Bookmark bm) => { return (bm as FontBookmark)._fontId == Font; });

            m_FontEditor.WindowTitleBar.LocalisationArguments = new string[] { Font.name };

            FontEditorColours = new FontRangeColour();

            // bind values
            m_EditBox = m_FontEditor.FindGadget<MultiLineTextBox>("font_editbox");
            // Sample text is drawn at unit DPI scale.
            m_EditBox.StyleConfig.DPIOverride = Dpi.UnitScale;
            
            m_FontList = m_FontEditor.FindGadget<ComboBox>("font_list");
            m_imagePreview = m_FontEditor.FindGadget<Image>("image_preview");
            if (m_imagePreview != null)
            {
                // The texture preview starts hidden; the preview radios decide later what is
                // shown.
                m_imagePreview.RequestDisabled = true;
            }
            m_rangesListBox = m_FontEditor.FindGadget<ListBox>("font_ranges");
            m_delrange = m_FontEditor.FindGadget<Button>("font_del_range");
            var size = m_FontEditor.FindGadget<NumericTextBox>("font_size");
            m_addrange = m_FontEditor.FindGadget<Button>("font_add_range");
            
            m_regenerate = m_FontEditor.FindGadget<Button>("font_regenerate");
            m_regenTimeStamp = m_FontEditor.FindGadget<GUIBase>("img_regenstamp");

            m_fontStyleName = m_FontEditor.FindGadget<ComboBox>("font_style");
            m_fontStyleName.OnSelectionChange.DoEveryTime(FontStyleNameChanged);

            m_comboTextureGroups = m_FontEditor.FindGadget<ComboBox>("combo_texturegroup");
            m_glyphError = m_FontEditor.FindGadget<Label>("label_glypherror");
            m_labelTextureSize = m_FontEditor.FindGadget<Label>("label_texsize");
            m_noPreviewLabel = m_FontEditor.FindGadget<Label>("label_no_preview");
            m_noPreviewLabel.RequestDisabled = true;

            var optionsButton = m_FontEditor.FindGadget<Button>("font_options");
            if (optionsButton != null)
                optionsButton.OnButtonClick.DoEveryTime(OpenAdvancedOptions);

            if (m_labelTextureSize != null)
            {
                m_labelTextureSize.RequestDisabled = true;
                m_labelTextureSize.LocalisationArguments = new string[2]{"0", "0"};
            }
            if (m_glyphError != null)
            {
                m_glyphError.RequestDisabled = true;
            }
            
            if (m_comboTextureGroups != null)
            {
                UpdateTextureGroups();
                // Removed before adding so the handler is attached exactly once.
                m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected);
                m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
            }

            m_includeTTF = m_FontEditor.FindGadget<CheckBox>("checkbox_includettf");
            m_ttfPath = m_FontEditor.FindGadget<Label>("label_ttfpath");
            m_includeTTF.OnUpdated.DoEveryTime(IncludeTTFClicked);
            SetIncludedFontLabel();

            m_enablesdf = m_FontEditor.FindGadget<CheckBox>("checkbox_enablesdf");
            m_enablesdf.OnUpdated.DoEveryTime(EnableSDFClicked);

            RadioGroup radiogroup = m_FontEditor.FindGadget<RadioGroup>("radiogroup_sample_preview");
            m_radioSample = radiogroup.FindGadget<RadioButton>("radio_sample");
            m_radioPreview = radiogroup.FindGadget<RadioButton>("radio_texture");
            radiogroup.OnValueChanged.DoEveryTime((string _value) => { UpdatePreviewStateFromRadio(); });

            m_radioAA = m_FontEditor.FindGadget<RadioGroup>("radiogroup_aa_toggle");
            // Radio value 0 stands for Normal anti-aliasing and 1 for every other mode;
            // UpdateAAGroup maps it back.
            m_radioAA.ValueFromString((Font.AntiAlias == eAntiAliasMode.Normal) ? "0" : "1");
            m_radioAA.OnValueChanged.DoEveryTime(UpdateAAGroup);

            m_FontEditor.BindModelObject(Font);
            // Later font changes, including those from undo and redo, reach the editor through
            // MonitorFontProperties.
            Font.StartWatchingForChange(MonitorFontProperties);
            Font.OnDeleted += FontDeleted;

            UpdateFontList();
            m_FontList.OnSelectionChange.DoEveryTime(FontSelectionEvent);

            // Now we can build the ranges as we have the editbox etc.
            BuildRanges();

            m_NewRangeDialogOpen = false;
            m_addrange.OnButtonClick.DoEveryTime(() =>
                {
                    if (m_NewRangeDialogOpen) return;
                    CreateRangeDialog();
                });

            m_delrange.OnButtonClick.DoEveryTime(DeleteFontRange);
            m_FontEditor.OnCloseBegin.DoEveryTime(ClosePlugin);
            m_FontEditor.OnDestroyed.DoEveryTime(OnEditorDestroyed);

            if (m_regenTimeStamp != null)
            {
                m_regenTimeStamp.ToolTipLocalisationArguments = new string[] { "N/A" };
                UpdateTextureTimestamp(m_regenTimeStamp);
            }
            if (m_regenerate != null)
            {
                // Regenerate is disabled when the font cannot generate a bitmap.
                m_regenerate.Deactivated = !Font.canGenerateBitmap;
                m_regenerate.OnButtonClick.DoEveryTime(RegenerateFontTexture);
            }


            // Subscribe to events
            GMProject project = Font.project;
            // These project and IDE subscriptions are removed again in ClosePlugin.
            project.OnResourceAdded += Proj_OnResourceAddedRemoved;
            project.OnResourceRemoved += Proj_OnResourceAddedRemoved;
            project.OnActiveConfigChanged += Project_OnActiveConfigChanged;
            IDE.OnProjectSaving.DoEveryTime(ProjectBeginSave);
            IDE.OnProjectSaved.DoEveryTime(ProjectSaved);
            IDE.OnSystemFontsUpdated.DoEveryTime(OnSystemFontsUpdated);

            // Makes this window the root of a workspace chain in the tab; the range and options
            // windows are later linked to it.
            m_ide.WindowManager.AddChainRoot(m_FontEditor, _workspaceTab);

            m_ide.WindowManager.SetFocus(m_FontEditor, true);
            m_ide.WindowManager.PanToGadget(m_FontEditor);

            if (_chainInfo != null)
                m_ide.WindowManager.FindParentChain(m_FontEditor).RestoreWorkspaceChainInfo(_chainInfo);

            UpdateFontStyles(Font.fontName);

            // Backup state management.
            m_toggleInputGadgets = new List<GUIBase>
            {
                m_EditBox,
                m_rangesListBox,
                m_delrange,
                m_addrange,
                m_fontStyleName,
                m_radioAA,
                size,
                m_regenerate,
                optionsButton,
            };
            // The legacy panel is found by name; ToggleLegacyMode does nothing when it is absent.
            m_legacyPanel = m_FontEditor.FindGadget("panel_legacy");
            // A font kept in its GMS1 form shows the legacy panel, whose Upgrade button asks for
            // confirmation.
            if(Font.maintainGms1Font)
            {
                ToggleLegacyMode(true);

                var btnUpgrade = m_legacyPanel.FindGadget<Button>("btn_upgrade");
                if(btnUpgrade == null)
                {
                    YYDebug.MissingLayout("FontEditor_MaintainGMS1Font", "InitFontEditor");
                }
                else
                {
                    btnUpgrade.OnButtonClick.DoEveryTime(() =>
                    {
                        // Only one confirmation at a time: an earlier one still showing is
                        // destroyed first.
                        if (m_upgradeFontDialog != null && !m_upgradeFontDialog.Destroyed)
                            m_upgradeFontDialog.Destroy();

                        m_upgradeFontDialog = ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _result) =>
                        {
                            if (_result == ConfirmDialog.eResult.Yes)
                            {
                                // On Yes, backups of the hosted font file and its texture are
                                // written, replacing any earlier backups, then maintainGms1Font is
                                // cleared; the property notification hides the legacy panel
                                // through MonitorFontProperties.
                                string fontName = RalvoVel.Combine(ProjectManager.CurrentProjectDir, Font.GetHostedFilePath());
                                string texName = Font.GetFullFontTexturePath();

                                string fontBackupName = SolbeTec.MVC.ResourceManager.GetGMS1FontBackupFilename(fontName);
                                string texBackupName = SolbeTec.MVC.ResourceManager.GetGMS1FontBackupFilename(texName);

                                // Delete old backup just in case there's already a matching backup file collection
                                FileIO.DeleteFile(fontBackupName);
                                FileIO.DeleteFile(texBackupName);
                                FileIO.CopyFile(fontName, fontBackupName);
                                FileIO.CopyFile(texName, texBackupName);

                                Font.maintainGms1Font = false;
                            }
                        },
                        "fonteditor_upgradefont_message", "fonteditor_upgradefont_title", "machine.Font Editor.UpgradeFontDialog");
                    });
                }
            }
            else
            {
                ToggleLegacyMode(false);
            }

            // Applies preview, error and input-allowed state once everything is bound.
            UpdatePreviewRadioButtons();
            UpdateErrorLabel();
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);

            // Shortcuts are registered last and removed in ClosePlugin.
            m_shortcuts = AddShortcuts();
            return m_FontEditor;
        }

        /// <summary>
        /// Forces a texture rebuild by saving the font with regenerateBitmap set, keeping the
        /// button disabled until the save callback. The font and the previous regeneration time are
        /// captured first: if the time has not moved after the save, the result is reported as
        /// failure even when the save succeeded. The callback checks Font because the editor may
        /// have closed meanwhile, and reports on the desktop that was current when the request was
        /// made.
        /// </summary>
        private void RegenerateFontTexture()
        {
            if (Font == null)
                return;

            m_regenerate.Deactivated = true;

            // Set false then true so the property goes through a change even when it was already
            // true.
            Font.regenerateBitmap = false;
            Font.regenerateBitmap = true;

            int desktop = WindowManager.CurrentDesktopID;
            DateTime currRegenTime = Font.adapter<GMFontAdapter>().LastFontTexRegenTime;
            GMFont font = Font;

            IDE.SaveSelectedResources(new List<ResourceBase> { Font }, delegate (bool _success, Exception _serialiseException)
            {
                if (currRegenTime == font.adapter<GMFontAdapter>().LastFontTexRegenTime)
                {
                    _success = false;
                }

                if (Font != null)
                {
                    m_regenerate.Deactivated = false;
                    UpdateTextureTimestamp(m_regenTimeStamp);
                }

                TextureHelper.ShowRegeneratedFontTextureMessage(_success, desktop, 1, 0, 0,
                    "machine.Font Editor.SuccessRegenerateDialog", "machine.Font Editor.FailureRegenerateDialog");
            });

        }

        private void Proj_OnResourceAddedRemoved(ResourceBase _id)
        {
            // Only texture group additions and removals affect this editor's list.
            if (_id is GMTextureGroup)
            {
                UpdateTextureGroups();
            }
        }

        private void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// The system font list changed, so a family may have become available or unavailable; all
        /// availability-dependent state is refreshed.
        /// </summary>
        private void OnSystemFontsUpdated()
        {
            UpdateTotalFontEditorState();
        }

        private void UpdateTotalFontEditorState()
        {
            UpdateErrorLabel();
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
            UpdateFontList();
            UpdatePreviewRadioButtons();
        }

        /// <summary>
        /// Shows the advanced options window, or focuses it if already open. Each enum combo is
        /// filled with its names and a help key built as Help_ plus enum name plus value; glyph
        /// operations use flag mode, where an empty selection means Default. The window is bound to
        /// Font so its controls read and write the font's properties.
        /// </summary>
        private void OpenAdvancedOptions()
        {
            if(m_optionsWindow != null)
            {
                m_ide.WindowManager.SetFocus(m_optionsWindow, true);
                m_ide.WindowManager.PanToGadget(m_optionsWindow);
                return;
            }

            var window = m_ide.WindowManager.CreateLayout("font_editor_options");
            // The layout must yield exactly one root gadget.
            if (window == null || window.Count != 1)
            {
                YYDebug.MissingLayout("font_editor_options", "OpenAdvancedOptions");
                return;
            }

            m_optionsWindow = window[0] as Window;
            if(m_optionsWindow == null)
            {
                YYDebug.MissingLayout("font_editor_options", "OpenAdvancedOptions");
                return;
            }

            // Cleared on destroy, so the next call creates a fresh window.
            m_optionsWindow.OnDestroyed.DoEveryTime((GUIBase g) =>
            {
                m_optionsWindow = null;
            });

            var hintingCombo = m_optionsWindow.FindGadget<ComboBox>("combo_hinting");
            var opsCombo = m_optionsWindow.FindGadget<ComboBox>("combo_glyphops");
            var interpreterCombo = m_optionsWindow.FindGadget<ComboBox>("combo_interpreter");
            var pointRoundingCombo = m_optionsWindow.FindGadget<ComboBox>("combo_conversion");
            var kerningCombo = m_optionsWindow.FindGadget<ComboBox>("combo_kerning");

            if (hintingCombo != null)
            {
                var values = Enum.GetNames(typeof(eFontHinting));
                var tooltips = new string[values.Length];
                for (var i = 0; i < tooltips.Length; i++)
                {
                    tooltips[i] = "Help_eFontHinting_" + values[i];
                }
                hintingCombo.AddEnumListWithHelp(typeof(eFontHinting), tooltips);
            }
            if(opsCombo != null)
            {
                opsCombo.IsFlagMode = true;
                opsCombo.FlagModeEmptySelectionValue = eGlyphOperations.Default.ToString();
                opsCombo.FlagModeNoneSelectedLabel = "ListBoxEnum_eGlyphOperations_Default";

                var types = Enum.GetNames(typeof(eGlyphOperations));
                for (int i = 1; i < types.Length; i++) // Skip first (Null)
                {
                    // Warping is left out of the list.
                    if (types[i] == "Warping") continue;
                    var helpkey = "Help_eGlyphOperations_" + types[i];
                    opsCombo.AddItem(ListBox.CreateListItemWithHelp(types[i], helpkey, true, ComboBox.MakeEnumCheckBoxItem(typeof(eGlyphOperations), types[i])));
                }
            }
            if (interpreterCombo != null)
            {
                var interpreterValues = Enum.GetNames(typeof(eFontInterpreter));
                var interpreterTooltips = new string[interpreterValues.Length];
                for (var i = 0; i < interpreterTooltips.Length; i++)
                {
                    interpreterTooltips[i] = "Help_eFontInterpreter_" + interpreterValues[i];
                }
                interpreterCombo.AddEnumListWithHelp(typeof(eFontInterpreter), interpreterTooltips);
            }
            if (pointRoundingCombo != null)
            {
                var pointRoundingValues = Enum.GetNames(typeof(eFixedPointRounding));
                var pointRoundingTooltips = new string[pointRoundingValues.Length];
                for (var i = 0; i < pointRoundingTooltips.Length; i++)
                {
                    pointRoundingTooltips[i] = "Help_eFixedPointRounding_" + pointRoundingValues[i];
                }
                pointRoundingCombo.AddEnumListWithHelp(typeof(eFixedPointRounding), pointRoundingTooltips);
            }
            if (kerningCombo != null)
            {
                kerningCombo.SelectionListBox.AddEnumList(typeof(eApplyKerning));
            }

            m_optionsWindow.BindModelObject(Font);
            m_ide.WindowManager.AddChainLink(m_FontEditor, m_optionsWindow);
            m_ide.WindowManager.SetFocus(m_optionsWindow, true);
            m_ide.WindowManager.PanToGadget(m_optionsWindow);
        }

        /// <summary>
        /// Returns the family list entry tagged with _fontName, adding a not-available placeholder
        /// at the top when none exists, so a family not on the system still shows its name.
        /// </summary>
        private Label AddOrGetMissingFontEntry(string _fontName)
        {
            var existingEntry = m_FontList.SelectionListBox.Items.FirstOrDefault(l =>
            {
                return l.Tag as string == _fontName;
            }) as Label;

            if (existingEntry != null)
                return existingEntry;

            Label entry = new Label()
            {
                LocalisationCaption = "fonteditor_fontnotavailable_listbox",
                LocalisationArguments = new[] { _fontName },
                Tag = _fontName,
            };
            m_FontList.SelectionListBox.AddListItem(entry, 0);
            return entry;
        }

        /// <summary>
        /// Legacy mode stops regeneration and locks the family list. Outside legacy mode,
        /// regenerateBitmap copies the panel's current hidden state before the panel is updated: if
        /// the panel was already hidden it is set true, if it was showing because the font has just
        /// left legacy mode it is set false. The panel's visibility is written last, which this
        /// order depends on.
        /// </summary>
        private void ToggleLegacyMode(bool _legacy)
        {
            if (m_legacyPanel == null)
                return;

            if(_legacy)
            {
                // Disable generation because we're maintaining the GMS1 file
                Font.regenerateBitmap = false;
                m_FontList.Deactivated = true;
            }
            else
            {
                Font.regenerateBitmap = m_legacyPanel.RequestDisabled;
                m_FontList.Deactivated = false;
            }

            m_legacyPanel.RequestDisabled = !_legacy;
        }

        /// <summary>
        /// True once a save has been found to produce a new texture; ProjectSaved uses and resets
        /// it.
        /// </summary>
        private bool m_fontGeneratedNewTexture = false;

        /// <summary>
        /// Decides before a save whether it will produce a new texture: the font must be dirty and
        /// able to generate, and either be flagged for regeneration or have no texture file yet.
        /// The existence check waits synchronously.
        /// </summary>
        private void ProjectBeginSave()
        {
            if (!m_fontGeneratedNewTexture)
            {
                bool texExists = FileSystem
                    .FileExists(Font.GetFullFontTexturePath())
                    .wait() == FileError.OK;

                m_fontGeneratedNewTexture =
                    Font.isDirty &&
                    Font.canGenerateBitmap &&
                    (Font.regenerateBitmap || !texExists);
            }
        }

        /// <summary>
        /// Reloads the texture preview after a successful save when a texture was generated or a
        /// rename forced it, but only while the texture radio is selected; the flag is reset for
        /// the next save either way.
        /// </summary>
        private void ProjectSaved(bool _success, Exception _serialiseException)
        {
            if ((m_fontGeneratedNewTexture || m_forceReloadPreview) && _success && m_radioPreview.Selected && Font.canGenerateBitmap)
            {
                UpdatePreviewStateFromRadio();
            }
            m_fontGeneratedNewTexture = false;
        }

        /// <summary>
        /// Activates or deactivates every gadget in the toggle list; when input is not allowed an
        /// open options window is closed first. Before InitFontEditor builds the list, only the
        /// options part applies.
        /// </summary>
        private void ToggleFontEditorAllowInput(bool _allow)
        {
            // Close advanced options if we're no longer allowed to show regeneratng options.
            if(!_allow && m_optionsWindow != null && !m_optionsWindow.Destroyed)
            {
                m_optionsWindow.Close();
            }

            if (m_toggleInputGadgets == null)
                return;

            foreach (GUIBase backupState in m_toggleInputGadgets)
            {
                backupState.Deactivated = !_allow;
            }
        }

        private void UpdateTextureTimestamp(GUIBase regenTimestamp)
        {
            // Fetches the texture timestamp asynchronously and shows it as the tooltip argument in
            // local time, general date and time format and the user's culture, or N/A when there
            // is no texture.
            Font.adapter<GMFontAdapter>().GetFontTextureTimestamp((bool _exists, DateTime _timestamp) =>
                {
                    if (_exists)
                        regenTimestamp.ToolTipLocalisationArguments = new string[1] { _timestamp.ToLocalTime().ToString("G", IDE.CurrentUser.Culture) };
                    else
                        regenTimestamp.ToolTipLocalisationArguments = new string[1] { "N/A" };
                });
        }

        #region Update Font Properties
        /// <summary>
        /// Converts the radio value into an anti-alias mode inside an undoable action with this
        /// editor as context; the property is written only when it differs, so a repeat selection
        /// changes nothing.
        /// </summary>
        private void UpdateAAGroup(string _value)
        {
            UndoManager.SetContext(this);
            UndoManager.DoUndoableAction("Update font AA", Font, 
                () =>
                {
                    if (Font != null)
                    {
                        var AA = _value == "0" ? eAntiAliasMode.Normal : eAntiAliasMode.Mono;
                        if (Font.AntiAlias != AA)
                            Font.AntiAlias = AA;
                    }
                }, null);
        }

        /// <summary>
        /// Stores the selected item's Tag, the GMTextureGroup set by CreateNewTextureGroupItem, as
        /// an undoable change.
        /// </summary>
        private void TextureGroupSelected(GUIBase _selection)
        {
            if (Font == null)
                return;

            // create undo/redo action
            UndoManager.DoUndoableAction(
                "Changed font texture group",
                Font,
                () =>
                {
                    Font.textureGroupId = _selection.Tag as GMTextureGroup;
                },
                null
            );
        }

        private void GraphicsOptions_Changed(object _sender, string _propertyname)
        {
            // Rebuilds the texture group list when the textureGroups property changes.
            if (_propertyname == "textureGroups")
                UpdateTextureGroups();
        }

        private void OnConfigChanged(string _newCfg, string _oldCfg)
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// Rebuilds the texture group combo from the project's groups and shows the font's current
        /// one. The selection handler is detached around SetDisplayGadget so the programmatic
        /// selection records no undo step.
        /// </summary>
        private void UpdateTextureGroups()
        {
            if (Font == null)
                return;

            m_comboTextureGroups.SelectionListBox.RemoveAllListItems(false);

            foreach (GMTextureGroup textureGroup in Font.project.TextureGroups)
            {
                GUIBase textureGroupItem = CreateNewTextureGroupItem(textureGroup);

                m_comboTextureGroups.AddItem(textureGroupItem);

                if (textureGroup == Font.textureGroupId)
                {
                    m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected);
                    m_comboTextureGroups.SetDisplayGadget(textureGroupItem);
                    m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
                }
            }
        }

        /// <summary>
        /// Creates one combo item from the shared texture-group item layout, bound to the group and
        /// tagged with it.
        /// </summary>
        private GUIBase CreateNewTextureGroupItem(GMTextureGroup _textureGroup)
        {
            var guiImported = m_ide.WindowManager.CreateLayout("SpriteEditor_TextureGroup_Item");

            var newItem = guiImported[0] as GUIBase;

            newItem.BindModelObject(_textureGroup);

            newItem.Tag = _textureGroup;

            return newItem;
        }

        /// <summary>
        /// Refills the family list from FontManager in its order, then shows the current family:
        /// selected by name when available, otherwise through the placeholder entry. Styles follow
        /// the family; with no family set the style list is emptied.
        /// </summary>
        private void UpdateFontList()
        {
            m_FontList.SelectionListBox.RemoveAllListItems();

            int index = 0;
            foreach (string family in FontManager.GetFontFamilyNames())
            {
                AddFontListItem(family, index++);
            }

            if (!String.IsNullOrEmpty(Font.fontName))
            {
                if (FontManager.IsFontAvailable(Font.fontName))
                {
                    var list = new List<string>
					{
						Font.fontName
					};
                    m_FontList.SelectionListBox.SelectListItems(list);
                }
                else
                {
                    m_FontList.SetDisplayGadget(AddOrGetMissingFontEntry(Font.fontName));
                }

                UpdateFontStyles(Font.fontName);
            }
            else
            {
                m_fontStyleName.SelectionListBox.RemoveAllListItems(false);
            }
        }

        private void AddFontListItem(string _fontName, int _index = -1)
        {
            // Tag carries the family name, which FontSelectionEvent and the placeholder lookup
            // match on.
            var newItem = new Label(_fontName)
                              {
                                  VAlignment = eFontAlign.Middle,
                                  Tag = _fontName,
                              };
            m_FontList.SelectionListBox.AddListItem(newItem, _index);
        }

        /// <summary>
        /// Only checking the box while no TTF is included starts a browse, and a null result
        /// unchecks the box again; unchecking does nothing here.
        /// </summary>
        private void IncludeTTFClicked(bool _checked)
        {
            if (!_checked || Font.includeTTF)
                return;
            Font.adapter<GMFontAdapter>().BrowseIncludeTTF((string _result) =>
            {
                if (_result == null)
                {
                    m_includeTTF.Checked = false;
                }
            });
        }

        /// <summary>
        /// Turning SDF on runs the ensure_prefab_referenced command for the named package. Its
        /// returned value is applied at once, and the callback later sets usesSDF from whether the
        /// package ended up referenced and re-enables the checkbox, which stays disabled until
        /// then. Turning it off just clears usesSDF.
        /// </summary>
        private void EnableSDFClicked(bool _checked)
        {
            if(_checked)
            {
                // Disable gadget so they can't spam clicking it!
                m_enablesdf.Deactivated = true;

                bool wasEnabled = (bool)Command.execute("ensure_prefab_referenced", 
                    new List<string>{"io.gamemaker.sdfshaders-1.0.0"},
                    (bool _wasInstalled, bool _wasReferenced) => {
                        Font.usesSDF = _wasReferenced;
                        m_enablesdf.Deactivated = false;
                    });

                Font.usesSDF = wasEnabled;
            }
            else
            {
                Font.usesSDF = false;
            }
        }

        private void OnConfigChanging(string _newcfg, string _oldcfg)
        {
            var projectlayout = Font;
        }

        /// <summary>
        /// Writes the chosen label's caption to styleName. Ignored while the list is being rebuilt
        /// and when the family is not available. If an undoable action is already running, as
        /// during FontSelectionEvent, the change is made directly so it belongs to that action.
        /// </summary>
        private void FontStyleNameChanged(GUIBase _selectedGadget)
        {
            if (m_ignoreStyleChanged)
                return;

            if (!String.IsNullOrEmpty(Font.fontName) && !FontManager.IsFontAvailable(Font.fontName))
            {
                // _selectedGadget.Tag will be the same as the previous - don't upset the font styles
                return;
            }

            // Guard against re-entrancy in case there's already a UndoableAction
            // Same for FontSelectionEvent
            if (UndoManager.CurrentAction == null)
            {
                UndoManager.DoUndoableAction("Changed font style name", Font,
                    () =>
                    {
                        Font.styleName = ((Label)_selectedGadget).Caption;
                    }, this
                );
            }
            else
            {
                Font.styleName = ((Label)_selectedGadget).Caption;
            }
        }
        #endregion

        private void OnEditorDestroyed(GUIBase _sender)
        {
            // This is a separate call to ClosePlugin because when closing the entire application
            // the tab contents (including font editor windows) are distroyed and then this function
            // is called before the window is detroyed and calls OnCloseBegin. Because OnEditorDestroyed
            // is called _before_ OnCloseBegin, this function actually needs to call ClosePlugin instead.
            ClosePlugin();
        }

        /// <summary>
        /// Tears the editor down; it runs from OnCloseBegin, OnDestroyed and Unload. Font and
        /// m_FontEditor are null-checked so a repeat call skips the map and window steps. The
        /// font's entry is removed from the shared map before Font is cleared, then this module
        /// instance is deactivated and its shortcuts unregistered.
        /// </summary>
        private void ClosePlugin()
        {
            if(m_FontEditor != null)
            {
                // This can be called more than once.
                m_FontEditor.OnDestroyed.Remove(OnEditorDestroyed);
            }

            // Closes a pending upgrade confirmation along with the editor.
            if (m_upgradeFontDialog != null && !m_upgradeFontDialog.Destroyed)
                m_upgradeFontDialog.Destroy();

            //remove events
            IDE.OnProjectSaving.Remove(ProjectBeginSave);
            IDE.OnProjectSaved.Remove(ProjectSaved);
            IDE.OnSystemFontsUpdated.Remove(OnSystemFontsUpdated);	
            
            var project = ProjectManager.Current;
            if (project != null)
            {
                project.OnResourceAdded -= Proj_OnResourceAddedRemoved;
                project.OnResourceRemoved -= Proj_OnResourceAddedRemoved;
                project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }

            if (Font != null)
            {
                OpenFontEditors.Remove(Font);

                Font.StopWatchingForChange(MonitorFontProperties);
                Font = null;
            }

            m_FontEditor = null;
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(FontEditor), this);
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
        }
		
        /// <summary>
        /// Removes every selected row's FontRange from the font as one undoable action and assigns
        /// the list back to Font.ranges; MonitorFontProperties rebuilds the rows when ranges
        /// reports a change. Nothing happens when no range row is selected.
        /// </summary>
        private void DeleteFontRange()
        {
            List<FontRange> selectedRanges = m_rangesListBox.GadgetSelections.Select(_g => _g.Tag as FontRange)
                .Where(_r => _r != null)
                .ToList();
            if (!selectedRanges.Any())
                return;

            UndoManager.DoUndoableAction("Delete font range", Font,
                () =>
                {
                    ResourceList<FontRange> rangeList = Font.ranges;
                    foreach (FontRange r in selectedRanges)
                    {
                        rangeList.Remove(r);
                    }
                    Font.ranges = rangeList;
                }
            );
        }

        /// <summary>
        /// Pushes the font's face settings into the sample box, the range sample labels and, if
        /// open, the range dialog box, then refreshes the error label, preview radios, legacy state
        /// and input permission. Returns at once if the sample box has been destroyed.
        /// </summary>
        private void UpdateFont()
        {
            if(m_EditBox.Destroyed)
                return;

            m_EditBox.BeginUpdateFont();

            if (m_EditBox.FaceDescriptor == null)
                m_EditBox.FaceDescriptor = new FaceOpDescriptor();

            // Set up the fields
            FontHelper.SetFaceDescriptorFromFont(m_EditBox.FaceDescriptor, Font);

            m_EditBox.FontItalic = Font.italic;
            m_EditBox.FontBold = Font.bold;
            m_EditBox.FontSize = Font.size;
            m_EditBox.FontName = Font.fontName;
            // Any mode above Mono in the enum counts as anti-aliased.
            m_EditBox.FontAntiAlias = Font.AntiAlias > eAntiAliasMode.Mono;
            m_EditBox.FontStyleName = Font.styleName;

            m_EditBox.EndUpdateFont();

            UpdateErrorLabel();

            //so we can see the changes ;)
            if (CharList != null)
            {
                foreach (Label l in CharList)
                {
                    //set the font
                    l.SetFont(Font.fontName, l.Font.RequestedSize,
                                                        eAntiAliasMode.Normal, 0, Font.styleName, false);
                }
            }

            if (m_RangeEditBox != null && !m_RangeEditBox.Destroyed)
            {
                m_RangeEditBox.BeginUpdateFont();
                
                m_RangeEditBox.FontItalic = Font.italic;
                m_RangeEditBox.FontBold = Font.bold;
                m_RangeEditBox.FontName = Font.fontName;
                m_RangeEditBox.FontAntiAlias = Font.AntiAlias > eAntiAliasMode.Mono;
                m_RangeEditBox.FontStyleName = Font.styleName;

                m_RangeEditBox.EndUpdateFont();
            }

            UpdatePreviewRadioButtons();
            ToggleLegacyMode(Font.maintainGms1Font);
            ToggleFontEditorAllowInput(Font.canGenerateBitmap);
        }

        /// <summary>
        /// When the family is not available, sample text cannot use it, so the sample option is
        /// disabled and the texture preview selected, remembering if the user had sample selected;
        /// once it is available again the sample option is re-enabled and restored if it was
        /// switched away.
        /// </summary>
        private void UpdatePreviewRadioButtons()
        {
            // Figure out the preview state
            if (!FontManager.IsFontAvailable(Font.fontName))
            {
                if (m_radioSample.Selected)
                {
                    m_switchedPreviewForUser = true;
                }

                m_radioSample.Deactivated = true;
                m_radioPreview.Selected = true;
            }
            else
            {
                m_radioSample.Deactivated = false;

                if (m_switchedPreviewForUser)
                {
                    m_radioSample.Selected = true;
                    m_switchedPreviewForUser = false;
                }
            }
        }

        private void UpdatePreviewStateFromRadio()
        {
            // Sample shows the text box and hides the image and size label; texture shows the
            // image and reloads it, and UpdatePreviewTexture hides the text box.
            if (m_radioSample.Selected)
            {
                m_imagePreview.RequestDisabled = true;
                m_EditBox.RequestDisabled = false;
                m_labelTextureSize.RequestDisabled = true;
            }
            else
            {
                m_imagePreview.RequestDisabled = false;

                // reload the font image preview.
                UpdatePreviewTexture();
            }
        }

        /// <summary>
        /// Checks asynchronously that the generated texture exists. A new path is assigned, and
        /// reloaded only when a rename forced it, while an unchanged path is reloaded since the
        /// file may have been rewritten. The size label shows frame 0's size and is corrected once
        /// the image finishes loading. A file that is not there or an error shows the no-preview
        /// label, and every outcome clears the force-reload flag.
        /// </summary>
        private void UpdatePreviewTexture()
        {
            m_EditBox.RequestDisabled = true;

            string path = Font.GetFullFontTexturePath();

            FileSystem.FileExists(path, delegate (object _result, object _userData)
            {
                if ((FileError)_result == FileError.OK)
                {
                    if (MacroExpansion.Expand(path) != m_imagePreview.ImagePath)
                    {
                        m_imagePreview.ImagePath = path;

                        if (m_forceReloadPreview)
                            m_imagePreview.ReloadCurrentFrame();
                    }
                    else
                        m_imagePreview.ReloadCurrentFrame();

                    m_forceReloadPreview = false;
                    m_noPreviewLabel.RequestDisabled = true;
                    m_labelTextureSize.RequestDisabled = false;

                    var frame0Tex = m_imagePreview.GetFrameTexture(0);
                    m_labelTextureSize.LocalisationArguments = new string[2]{ frame0Tex.width.ToString(), frame0Tex.height.ToString() };

                    frame0Tex.GetActualTexture().ImageRef.OnLoad.DoOnce((ImageRef _img) =>
                    {
                        m_labelTextureSize.RequestDisabled = false;
                        m_labelTextureSize.LocalisationArguments = new string[2] { _img.width.ToString(), _img.height.ToString() };
                    });
                }
                else
                {
                    m_forceReloadPreview = false;
                    m_noPreviewLabel.RequestDisabled = false;
                    m_labelTextureSize.RequestDisabled = true;
                }
            }, (FileError _ferror, string _message, object _userData) =>
            {
                m_forceReloadPreview = false;
                m_noPreviewLabel.RequestDisabled = false;
                m_labelTextureSize.RequestDisabled = true;
            });
        }

        /// <summary>
        /// Shows one of two warnings: the family is not available, or the font as configured
        /// renders at unit DPI with replacement glyphs. The second case asks FontManager for the
        /// font with bold and italic flags and mono or normal rendering matching the font's
        /// settings, and hides the label when no replacement glyphs are used.
        /// </summary>
        private void UpdateErrorLabel()
        {
            if (m_glyphError == null)
                return;

            if (!FontManager.IsFontAvailable(Font.fontName))
            {
                m_glyphError.LocalisationCaption = "FontEditor_MissingFontError";
                m_glyphError.ToolTipLocalisationCaption = "FontEditor_MissingFontError_Tooltip";
                m_glyphError.RequestDisabled = false;
                return;
            }

            var flags = eFontStyleFlags.None;
            if (Font.bold) flags |= eFontStyleFlags.Bold;
            if (Font.italic) flags |= eFontStyleFlags.Italic;

            var genericFont = FontManager.GetFont(Font.fontName, Font.size, flags,
                                                  Font.AntiAlias == eAntiAliasMode.Mono
                                                      ? eRenderMode.Mono
                                                      : eRenderMode.Normal,
                                                  Font.styleName, true);

            var dpiFont = genericFont.FindByDPI(Dpi.UnitScale);
           
            m_glyphError.LocalisationCaption = "FontEditor_ReplacementGlyphError";
            m_glyphError.ToolTipLocalisationCaption = "FontEditor_ReplacementGlyphError_Tooltip";
            m_glyphError.RequestDisabled = !dpiFont.UsesReplacementGlyphs;
        }

        private void FontDeleted(object _sender)
        {
            // Closes this editor only when its own font is the one deleted.
            if (Font == _sender as GMFont)
                close_font_editor();
        }

        /// <summary>
        /// Watch out for font properties having been flipped 
        /// - do not rely on the value received - possibly a hangover from when it was changed - check against Font
        /// </summary>
        /// <param name="_sender"></param>
        /// <param name="_propertyName"></param>
        private void MonitorFontProperties(object _sender, string _propertyName)
        {
            // Dropped while a style rebuild started from this handler is in progress.
            if (m_ignoreChangeEvent)
                return;

            //update the text if we need to
            switch (_propertyName)
            {
                // Dispatches on the changed property name; properties not listed are ignored.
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
                // Advanced rendering options change how the sample is drawn, so only the face is
                // refreshed.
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
                        // Styles need to be up to date before updating fonts
                        // New font needs new style list, but only if not the same font family.
                        if (_propertyName == "styleName")
                        {
                            // Guarded so the style rebuild does not feed notifications back into
                            // this handler.
                            m_ignoreChangeEvent = true;
                            UpdateFontStyles(Font.fontName);
                            m_ignoreChangeEvent = false;
                        }
                        else if (_propertyName == "fontName")
                        {
                            // Syncs the family list, using the placeholder for an unavailable
                            // family, then rebuilds styles for the new family.
                            if (FontManager.IsFontAvailable(Font.fontName))
                            {
                                var list = new List<string>()
                                {
                                    Font.fontName
                                };
                                m_FontList.SelectionListBox.SelectListItems(list);
                            }
                            else
                            {
                                m_FontList.SetDisplayGadget(
                                    AddOrGetMissingFontEntry(Font.fontName));
                            }
                            UpdateFontStyles(Font.fontName);
                        }
                        // Update the radio box if the Anti_alias property is changed by undo
                        else if (_propertyName == "AntiAlias")
                        {
                            // Sets the radio without firing UpdateAAGroup, which would otherwise
                            // record a new undo step while undoing.
                            RadioGroup radiogroup_aa = m_FontEditor.FindGadget<RadioGroup>("radiogroup_aa_toggle");
                            radiogroup_aa.OnValueChanged.Remove(UpdateAAGroup);

                            radiogroup_aa.ValueFromString((Font.AntiAlias == eAntiAliasMode.Normal) ? "0" : "1");

                            radiogroup_aa.OnValueChanged.DoEveryTime(UpdateAAGroup);

                        }
                        UpdateFont();
                        break;
                    }
                case "name":
                    // A rename forces the next preview refresh to reload; set before the null
                    // check so it holds even without a window.
                    m_forceReloadPreview = true;
                    if (m_FontEditor == null)
                        return;
                    m_FontEditor.WindowTitleBar.LocalisationArguments = new string[] { Font.name };
                    break;
                case "textureGroupId":
                    UpdateTextureGroups();
                    break;
                case "maintainGms1Font":
                    // Switching legacy mode also changes whether the font can generate, so input
                    // permission follows.
                    ToggleLegacyMode(Font.maintainGms1Font);
                    ToggleFontEditorAllowInput(Font.canGenerateBitmap);
                    break;
            }
        }

        /// <summary>
        /// Shows the included TTF path, macro-expanded and shortened by PrettyPrintLongPath with
        /// argument 3, only when a TTF is included and named.
        /// </summary>
        private void SetIncludedFontLabel()
        {
            if (Font.includeTTF && !string.IsNullOrEmpty(Font.TTFName))
            {
                m_ttfPath.RequestDisabled = false;
                m_ttfPath.LocalisationArguments =
                    new string[] { RalvoVel.PrettyPrintLongPath(MacroExpansion.Expand(Font.TTFName), 3) };
            }
            else
            {
                m_ttfPath.RequestDisabled = true;
            }
        }   

        /// <summary>
        /// Changes the family as an undoable action when the chosen entry's Tag differs from the
        /// current name. Inside the action an available or empty family gets its style list
        /// rebuilt, and the first style is selected when none is set, which runs
        /// FontStyleNameChanged within the same action. On undo and redo, updateBits re-selects the
        /// entry tagged with the restored name and calls UpdateFont.
        /// </summary>
        private void FontSelectionEvent(GUIBase _selection)
        {
            if (_selection == null)
                return;

            string fontName = (_selection as Label)?.Tag as string;
            if (Font.fontName == fontName || fontName == null)
                return;

            Guid action = UndoManager.DoUndoableAction("Set font", Font,
                () =>
                {
                    Font.fontName = fontName;

                    if (String.IsNullOrEmpty(Font.fontName) || FontManager.IsFontAvailable(Font.fontName))
                    {
                        UpdateFontStyles(Font.fontName);
                        if (String.IsNullOrEmpty(Font.styleName))
                        {
                            m_fontStyleName.SelectionListBox.SelectListItem(0);
                        }
                    }
                }
            );

            Action updateBits = delegate
            {
                if (!m_FontList.Destroyed)
                {
                    GUIBase newSelection = m_FontList.SelectionListBox.Items.FirstOrDefault(_listBoxItem =>
                        _listBoxItem is Label &&
                        (_listBoxItem as Label).Tag as string == Font.fontName);
                    m_FontList.SetDisplayGadget(newSelection);
                }

                UpdateFont();
            };

            UndoAction undoResult = UndoManager.GetAction(action);
            undoResult.OnUndoActionComplete.DoEveryTime(updateBits);
            undoResult.OnRedoActionComplete.DoEveryTime(updateBits);
        }

        private void UpdateFontStyles(string _family)
        {
            m_ignoreStyleChanged = true;

            // ToList evaluates the styles once, since the sequence is tested and then enumerated.
            IEnumerable<string> listOfStyles = FontManager.GetFontStyles(_family).ToList();

            m_fontStyleName.SelectionListBox.RemoveAllListItems(false);

            // With no styles and an unavailable family, the current style name is kept as the
            // only, selected entry so it still shows; an available family without styles leaves
            // the list empty.
            if (!listOfStyles.Any())
            {
                if (!FontManager.IsFontAvailable(_family))
                {
                    m_fontStyleName.SelectionListBox.AddListItem(new Label(Font.styleName), 0);
                    m_fontStyleName.SelectionListBox.SelectListItem(0);
                }
            }
            else
            {
                int index = -1;

                foreach (string style in listOfStyles)
                {
                    index++;
                    var styleLabel = new Label
                    {
                        Caption = style
                    };
                    m_fontStyleName.SelectionListBox.AddListItem(styleLabel);

                    // Selects the entry whose text matches the stored style; index counts items in
                    // the order they are added.
                    if (style == Font.styleName)
                    {
                        m_fontStyleName.SelectionListBox.SelectListItem(index);
                    }
                }
            }

            m_ignoreStyleChanged = false;
        }

        #region ProjectLayoutSaving
        /// <summary>
        /// Saves a Font element holding the font's name, whether the options window is open, and
        /// the workspace chain arrangement; LoadProjectLayout reads the same shape.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (Font != null)
            {
                XmlElement element = _xmlDoc.CreateElement("Font");
                element.SetAttribute("id", Font.name);
                _layoutNode.AppendChild(element);
                element.SetAttribute("options", (m_optionsWindow != null && !m_optionsWindow.Destroyed) ? "true" : "false");

                WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_FontEditor);
                if (chain != null)
                {
                    // save the workspace chain layout
                    WorkspaceChainInfo chainLayout = new WorkspaceChainInfo(chain, "WorkspaceChain");
                    chainLayout.SaveLayout(_xmlDoc, element);
                }
            }
        }

        /// <summary>
        /// Reads a Font element written by SaveProjectLayout, skipping one with an empty id. The
        /// font is looked up by name only after the whole layout restore completes, then opened
        /// with the saved chain arrangement, and the options window is reopened if it was open and
        /// the font can still generate a bitmap. No editor opens when no font has that name.
        /// </summary>
        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            XmlElement element = _layoutNode as XmlElement;

            if (element != null && element.LocalName == "Font")
            {
                string resource = element.GetAttribute("id");
                if (resource == string.Empty)
                    return;
                string optionsWindow = element.GetAttribute("options");

                XmlNode chainNode = _layoutNode.SelectSingleNode("WorkspaceChain");

                WorkspaceChainInfo chainInfo = null;
                if (chainNode != null)
                {
                    chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                    chainInfo.LoadLayout(chainNode);
                }
                // The workspace is captured now, before the deferred restore runs.
                TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;

                IDE.OnCompleteLayoutRestoreDo(delegate
                {
                    //search for id 
                    GMFont fontResource = ProjectInfo.Current
                        ?.GetResourcesByType<GMFont>()
                        ?.Find(_x => _x.name == resource) as GMFont;

                    if (fontResource != null)
                    {
                        InitFontEditor(fontResource, workspaceTab, chainInfo);

                        if (optionsWindow == "true" && Font.canGenerateBitmap)
                        {
                            OpenAdvancedOptions();
                        }
                    }
                });
            }
        }
        #endregion ProjectLayoutSaving
        #endregion Initialisation
        #endregion PluginFunctions

        #region IDisposable
        #region Fields
        /// <summary>
        /// Flag: Has Dispose already been called?
        /// </summary>
        bool disposed = false;
        #endregion

        #region Destructor
        /// <summary>
        /// Finalizes an instance of the FontEditor class.
        /// </summary>
        ~FontEditor()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Releases all resources used by the FontEditor class.
        /// </summary>
        public void Dispose()
        {
            // Call the private Dispose(bool) helper and indicate
            // that we want to clean up managed and unmanaged resources.
            Dispose(true);
            // Take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes object resources.
        /// </summary>
        /// <param name="disposing">
        /// If true indicates that the method was called by consuming code,
        /// otherwise indicates that the class is being finalized.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Only allow cleanup to occur once.
            if (disposed)
            {
                return;
            }

            /* Indicate that the instance has been disposed. */
            disposed = true;
        }
        #endregion
        #endregion
        #region Shortcut Context
        /// <summary>
        /// Shortcuts registered for this editor, kept so ClosePlugin can unregister them.
        /// </summary>
        private IReadOnlyList<Shortcut> m_shortcuts;

        /// <summary>
        /// Registers the editor's keyboard shortcuts, each tied to this instance as context, and
        /// returns them. Delete and Backspace both remove the selected ranges, and Add Range
        /// respects the open-dialog flag.
        /// </summary>
        private IReadOnlyList<Shortcut> AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();
            void AddShortcut(string hotkeyName, Action action)
            {
                var shortcut = new ModuleShortcut(hotkeyName, action, this);
                shortcuts.Add(shortcut);
                KeyboardShortcutManager.RegisterShortcut(shortcut);
            }

            AddShortcut("Add Range", () =>
            {
                if (!m_NewRangeDialogOpen)
                    CreateRangeDialog();
            });

            AddShortcut("Delete", () =>
            {
                DeleteFontRange();
            });

            AddShortcut("Backspace", () =>
            {
                DeleteFontRange();
            });

            AddShortcut("Open Options", () =>
            {
                OpenAdvancedOptions();
            });

            AddShortcut("Regenerate Font Texture", () =>
            {
                RegenerateFontTexture();
            });

            shortcuts.RemoveAll(s => s == null);
            return shortcuts;
        }

        private void RemoveShortcuts(IReadOnlyList<Shortcut> shortcuts)
        {
            // Null means no shortcuts were registered, so there is nothing to unregister.
            if(shortcuts == null)
            {
                return;
            }

            shortcuts.ForEach(shortcut => KeyboardShortcutManager.UnregisterShortcut(shortcut));
        }
        #endregion Shortcut Context

        #region IResourceEditor

        /// <summary>
        /// Reports the single font this editor holds.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new List<GMFont>(){Font};
        }

        /// <summary>
        /// Command name used to reopen this kind of editor; also registered for layout saving and
        /// bookmarks.
        /// </summary>
        public string OpenCommand => "open_font_editor";
        #endregion IResourceEditor
    }
}
