/*
 * Provides the settings panel for choosing, creating, deleting and editing syntax highlighting
 * themes. Initialise loads a named layout, and its creation callback looks up the child gadgets,
 * wires each colour button to write straight into CurrentTheme, and fills the theme combo box.
 * CurrentTheme is not stored here: it reads and writes the shared TextEditorPanel.Theme, so
 * changing the selection changes the editor-wide theme at once. Edits to colours, scopes and font
 * styles go through NotifyDirty, which raises OnValueChanged and sets isThemeDirty. GetSettings
 * later saves a dirty theme, reloads it through TextMateThemeManager and returns the selected
 * entry's caption as the preference value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.GUI.Gadgets.Settings;

using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;

/// <summary>
///     Core [Text Style] gadget used to edit the syntax highlighting theme scopes.
/// </summary>
[SettingsGadget(ePrefType.textMateTheme, typeof(string))]
public class TextStyle2Gadget : Grid, ISettingsGadget
{
    /// <summary>
    /// Editable copy of the built-in default theme, found again on every combo refresh by the name
    /// Default.Name + " - Default". It stands in for the built-in default, which the list leaves
    /// out and which GetSettings swaps for this copy.
    /// </summary>
    private TextMateTheme editableDefaultTheme;
    
    /// <summary>
    /// Combo box whose entries are layout grids; each entry's label keeps its TextMateTheme in Tag,
    /// which the selection handler and GetSettings read back.
    /// </summary>
    private ComboBox cbSetting;
    
    private Button btnNewTheme;
    private Button btnAddScope;
    private Button btnRestoreColours;

    private ColourSelectButton colorBackground;
    private ColourSelectButton colorForeground;
    private ColourSelectButton colorCaret;

    private ColourSelectButton colorLineHighlight;
    private ColourSelectButton colorSelection;
    private ColourSelectButton colorMatchHighlight;

    private ColourSelectButton colorGutterBackground;
    private ColourSelectButton colorGutterForeground;
    private ColourSelectButton colorGutterDivider;
    private ColourSelectButton colorGutterToggleableRail;
    private ColourSelectButton colorGutterDocumentDivider;

    private Label        lblReadonly;
    private Grid gridScopes;
    private Grid gbGeneral;
    private Grid gbGutter;

    /// <summary>
    /// True while CurrentTheme may hold unsaved edits. Initialise sets it, NotifyDirty sets it, and
    /// a selection change clears it; GetSettings saves only when it is set.
    /// </summary>
    private bool isThemeDirty;
    /// <summary>
    /// Handle of the cursor pushed by a hover handler, or -1 when none is pushed. The scope labels
    /// and the readonly block handlers share it, so at most one cursor is pushed at a time and a
    /// leave handler removes only that one.
    /// </summary>
    private int  cursorId = -1;

    /// <summary>
    ///     Event that is raised when the Settings value is changed prior to confirmation
    /// </summary>
    public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

    /// <summary>
    ///     event that isn't called unless the user chooses to force the save action
    /// </summary>
    public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

    /// <summary>
    /// The getter returns the panel's live theme object, while the setter passes only Name, so
    /// whatever the getter returns after an assignment comes from the panel's lookup of that name.
    /// </summary>
    private TextMateTheme CurrentTheme
    {
        get => TextEditorPanel.Theme.TmTheme;
        set => TextEditorPanel.Theme.ThemeName = value.Name;
    }

    /// <summary>
    /// Backing storage for the ref-returning event properties; returning by ref lets callers
    /// register on this stored struct instead of on a copy of it.
    /// </summary>
    private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
    private WeakEventStruct<InputValueChanged> m_backing_OnForceSave    = new WeakEventStruct<InputValueChanged>();

    /// <summary>
    ///     Ctor
    /// </summary>
    public TextStyle2Gadget()
    {
        // Initialise sets the same mode again before it builds the layout.
        GridResizeMode = eGridResizeMode.ResizeGrid;
    }

    /// <inheritdoc />
    public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
    {
        GridResizeMode = eGridResizeMode.ResizeGrid;

        // A single cell that is 100% wide and 100% high, so the loaded layout fills the whole
        // gadget.
        GridColumnLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);
        GridRowLayout[0]    = new GridLayout(100, eGridLayoutMode.Percentage);

        // Starts dirty so that a GetSettings call made before any theme is selected still saves
        // the current theme.
        isThemeDirty = true;

        // Registered before the layout is added and LayoutCreated is called, so the handler runs
        // after the named child gadgets exist and the FindGadget lookups can resolve them.
        OnLayoutCreated.DoOnce(TextStyle_LayoutCreated);
        LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_textmatetheme"));

        LayoutCreated();
    }

    /// <summary>
    /// Looks up every named gadget in the loaded layout and attaches all handlers, then fills the
    /// combo box. The strings must match the gadget names in the layout resource.
    /// </summary>
    private void TextStyle_LayoutCreated()
    {
        var _gridEditor = this.FindGadget<Grid>("gridEditor");
        cbSetting = this.FindGadget<ComboBox>("cbSetting");
        
        btnNewTheme = this.FindGadget<Button>("btnNewTheme");
        btnAddScope = this.FindGadget<Button>("btnAddScope");
        btnRestoreColours = this.FindGadget<Button>("btnRestoreColours");

        lblReadonly = this.FindGadget<Label>("lblReadonly");
        
        gbGeneral = this.FindGadget<Grid>("gbGeneral");
        gbGutter = this.FindGadget<Grid>("gbGutter");

        colorBackground = this.FindGadget<ColourSelectButton>("colorBackground");
        colorForeground = this.FindGadget<ColourSelectButton>("colorForeground");
        colorCaret = this.FindGadget<ColourSelectButton>("colorCaret");

        colorLineHighlight = this.FindGadget<ColourSelectButton>("colorLineHighlight");
        colorSelection = this.FindGadget<ColourSelectButton>("colorSelection");
        colorMatchHighlight = this.FindGadget<ColourSelectButton>("colorMatchHighlight");

        colorGutterBackground = this.FindGadget<ColourSelectButton>("colorGutterBackground");
        colorGutterForeground = this.FindGadget<ColourSelectButton>("colorGutterForeground");
        colorGutterDivider = this.FindGadget<ColourSelectButton>("colorGutterDivider");
        colorGutterToggleableRail = this.FindGadget<ColourSelectButton>("colorGutterToggleableRail");
        colorGutterDocumentDivider = this.FindGadget<ColourSelectButton>("colorGutterDocumentDivider");

        gridScopes = this.FindGadget<Grid>("gridScopes");

        // Each general and gutter colour button writes its colour directly into the live theme and
        // marks it dirty; nothing is written to disk until GetSettings or Restore saves it.
        colorBackground.OnValueChanged.DoEveryTime(_ =>
                                                   {
                                                       CurrentTheme.Background = colorBackground.SelectedColour;
                                                       NotifyDirty();
                                                   });
        colorForeground.OnValueChanged.DoEveryTime(_ =>
                                                   {
                                                       CurrentTheme.Foreground = colorForeground.SelectedColour;
                                                       NotifyDirty();
                                                   });
        colorCaret.OnValueChanged.DoEveryTime(_ =>
                                              {
                                                  CurrentTheme.Caret = colorCaret.SelectedColour;
                                                  NotifyDirty();
                                              });

        colorLineHighlight.OnValueChanged.DoEveryTime(_ =>
                                                      {
                                                          CurrentTheme.LineHighlight =
                                                              colorLineHighlight.SelectedColour;
                                                          NotifyDirty();
                                                      });
        colorSelection.OnValueChanged.DoEveryTime(_ =>
                                                  {
                                                      CurrentTheme.Selection =
                                                          colorSelection.SelectedColour!;
                                                      NotifyDirty();
                                                  });
        colorMatchHighlight.OnValueChanged.DoEveryTime(_ =>
                                                       {
                                                           CurrentTheme.MatchHighlight =
                                                               colorMatchHighlight.SelectedColour!;
                                                           NotifyDirty();
                                                       });

        colorGutterBackground.OnValueChanged.DoEveryTime(_ =>
                                                         {
                                                             CurrentTheme.GutterBackground =
                                                                 colorGutterBackground.SelectedColour!;
                                                             NotifyDirty();
                                                         });

        colorGutterForeground.OnValueChanged.DoEveryTime(_ =>
                                                         {
                                                             CurrentTheme.GutterForeground =
                                                                 colorGutterForeground.SelectedColour;
                                                             NotifyDirty();
                                                         });

        colorGutterDivider.OnValueChanged.DoEveryTime(_ =>
                                                      {
                                                          CurrentTheme.GutterDivider =
                                                              colorGutterDivider.SelectedColour!;
                                                          NotifyDirty();
                                                      });

        colorGutterToggleableRail.OnValueChanged.DoEveryTime(_ =>
                                                             {
                                                                 CurrentTheme.GutterToggleableRail =
                                                                     colorGutterToggleableRail.SelectedColour!;
                                                                 NotifyDirty();
                                                             });

        colorGutterDocumentDivider.OnValueChanged.DoEveryTime(_ =>
                                                              {
                                                                  CurrentTheme.GutterDocumentDivider =
                                                                      colorGutterDocumentDivider.SelectedColour!;
                                                                  NotifyDirty();
                                                              });

        // Picking an entry in the combo box switches the editor theme through
        // CurrentTheme_OnChange.
        cbSetting.OnSelectionChange.DoEveryTime(CurrentTheme_OnChange);

        // Opens a context menu at the button with two ways to add a theme: import a file, or copy
        // the current theme.
        btnNewTheme.OnButtonClick.DoEveryTime(() =>
        {
            var menu = new ContextMenu();

            menu.AddLocalisedEntry("TextMateTheme_New_FromFile", CreateNewFromFile);
            menu.AddLocalisedEntry("TextMateTheme_New_FromCurrent", CreateNewFromCopy);

            menu.ActivateMenuAtGadgetPos(btnNewTheme, true);
        });

        btnAddScope.OnButtonClick.DoEveryTime(() =>
        {
            // A new rule starts with an empty scope, gray text, a transparent background and an
            // unset style. Index takes the current rule count, so with five rules the new one gets
            // Index 5.
            var rule = new ThemeRule()
                       {
                           Name        = Language.GetString("TextMate_NewScope_Name"),
                           Scope       = "",
                           ParentScopes = Array.Empty<string>(),
                           Index       = CurrentTheme.Rules.Count,
                           FontStyle   = FontStyle.Unset,
                           Foreground  = Colour.Gray,
                           Background  = Colour.Transparent,
                       };

            // The rule is added and the rows rebuilt only when the dialog's OK runs; after Cancel
            // the rule is simply dropped.
            ShowScopeDetailsDialog(rule,
                                   () =>
                                   {
                                       CurrentTheme.Rules.Add(rule);
                                       RefreshScopesView();
                                   });
        });

        btnRestoreColours.OnButtonClick.DoEveryTime(() =>
        {
            // For the editable default copy a fresh one is built with CreateEditableDefault(true),
            // and the editor theme is marked dirty so the new colours take effect; any other theme
            // resets its own colours in place. Both paths then save and rebuild the list.
            if (CurrentTheme.Uuid == editableDefaultTheme.Uuid)
            {
                CurrentTheme = TextMateThemeManager.CreateEditableDefault(true);

                TextEditorPanel.Theme.DirtyTextEditorTheme();
            }
            else
            {
                CurrentTheme.RestoreThemeColours();
            }

            CurrentTheme.Save();
            RefreshThemesCombobox();
        });

        RefreshThemesCombobox();
    }

    /// <summary>
    /// Rebuilds the combo list from TextMateThemeManager, adding one entry per theme except the
    /// built-in default. The current theme's entry gets a disabled delete button and is selected;
    /// when the current theme is not listed, the editable default entry is selected instead.
    /// </summary>
    private void RefreshThemesCombobox()
    {
        cbSetting.SelectionListBox.RemoveAllListItems();

        GUIBase foundBase = null;

        // Refresh and CreateEditableDefault run before the lookup so the copy exists when it is
        // searched for; for a default named "X", the copy searched for is "X - Default".
        TextMateThemeManager.Refresh();
        TextMateThemeManager.CreateEditableDefault();
        var defaultCsharpTheme = TextMateThemeManager.Themes.FirstOrDefault(_theme => _theme.Name == TextMateThemeManager.Default.Name + " - Default");
        editableDefaultTheme = TextMateThemeManager.GetThemeViaName(defaultCsharpTheme.Name);

        foreach (var theme in TextMateThemeManager.Themes)
        {
            // The built-in default is hidden; its editable copy represents it in the list.
            if (theme.Uuid == TextMateThemeManager.Default.Uuid)
                continue;

            var themeEntry = LayoutManager.CreateLayout("settings_layout_textmatetheme_themelistentry")[0] as Grid;

            var lblEntry = themeEntry.FindGadget<Label>("ce2themeentry_label");

            lblEntry.Caption = theme.Name;
            // The theme object rides on the label's Tag so later handlers can get it back from the
            // selected entry.
            lblEntry.Tag     = theme;

            var btnDeleteEntry = themeEntry.FindGadget<Button>("ce2themeentry_deletebutton");
            // Deleting removes the theme and rebuilds the whole list; foreach gives each iteration
            // its own theme variable, so each button deletes its own theme.
            btnDeleteEntry.OnButtonClick.DoEveryTime(() =>
            {
                TextMateThemeManager.DeleteTheme(theme);
                RefreshThemesCombobox();
            });

            // The theme in use cannot be deleted from its entry. This assignment overrides the
            // editable default fallback below, whatever order the two entries come in.
            if (theme.Uuid == CurrentTheme.Uuid)
            {
                btnDeleteEntry.RequestDisabled = true;
                foundBase                      = themeEntry;
            }

            cbSetting.SelectionListBox.AddListItem(themeEntry);

            // Fallback selection, taken only while nothing has been chosen yet.
            if (foundBase == null && theme.Uuid == editableDefaultTheme.Uuid)
                foundBase = themeEntry;
        }

        // If neither the current theme nor the editable default was listed, foundBase is still
        // null when it is passed here.
        cbSetting.SelectionListBox.SelectSingleGadget(foundBase);

        cbSetting.DirtyLayout();
    }

    /// <summary>
    /// Lets the user pick one .tmTheme file, starting in the user theme directory, and imports it.
    /// A null result or an exception shows a warning with the reason; a successful import becomes
    /// the current theme and the list is rebuilt.
    /// </summary>
    private void CreateNewFromFile()
    {
        var fileSelectionDialog = FileSystem.OpenFileDialog();

        fileSelectionDialog.Filters.Add(new Tuple<string, string>(Language.GetString("TextMateTheme_FileType"), "*.tmTheme"));
        fileSelectionDialog.MultiSelect = false;
        fileSelectionDialog.InitialDirectory = TextMateThemeManager.UserThemeDirectory;

        fileSelectionDialog.ShowDialog(delegate(object result, object _)
                                       {
                                           // Any result that is not a string does nothing.
                                           if (result is string file)
                                           {
                                               // Default message, shown when the import returns
                                               // null without throwing.
                                               var message  = "Unknown reason...";
                                               TextMateTheme theme = null;

                                               try
                                               {
                                                   theme = TextMateThemeManager.AddUserThemeFromFile(file);
                                               }
                                               catch (Exception _exception)
                                               {
                                                   message = _exception.Message;
                                               }

                                               if (theme == null)
                                               {
                                                   MessageDialog.ShowUnlocalisedWarning("Error", "TextMate Theme could not be added.\n" + message);
                                                   return;
                                               }

                                               CurrentTheme = theme;

                                               RefreshThemesCombobox();
                                           }
                                       }, null);
    }

    /// <summary>
    /// Copies the current theme, gives it a localised name built from the original name, makes that
    /// name unique, and then asks the user to confirm or change it. On OK the copy is saved, the
    /// manager reloads, and the theme is looked up again by name so the panel uses the managed
    /// instance.
    /// </summary>
    private void CreateNewFromCopy()
    {
        var newThemeFromCopy = new TextMateTheme(CurrentTheme);
        var name = Language.GetString("TextMateTheme_New_FromCurrent_Name",
                                      newThemeFromCopy.Name);

        newThemeFromCopy.Name = name;

        bool nameExists = false;

        int newNameIndex = 1;

        // Each pass scans every theme; a match appends the next index and starts another pass, and
        // the loop ends after a pass with no match. Example: if "N" and "N 1" both exist, the name
        // goes "N" → "N 1" → "N 2" and stops.
        while (!nameExists)
        {
            foreach (var theme in TextMateThemeManager.Themes)
                if (theme.Name == newThemeFromCopy.Name)
                {
                    newThemeFromCopy.Name = name + " " + newNameIndex;
                    ++newNameIndex;
                    nameExists = false;
                    break;
                }
                else
                    nameExists = true;
        }

        // The dialog's OK writes the edited name onto the copy before this callback saves it.
        ShowThemeDetailsDialog(newThemeFromCopy,
                               () =>
                               {
                                   try
                                   {
                                       newThemeFromCopy.Save();

                                       TextMateThemeManager.Refresh();
                                       // Looked up by the saved name after Refresh, so the current
                                       // theme is the instance the manager loaded from the saved
                                       // file.
                                       CurrentTheme = TextMateThemeManager.GetThemeViaName(newThemeFromCopy.Name);

                                       RefreshThemesCombobox();
                                   }
                                   catch (Exception _exception)
                                   {
                                       MessageDialog.ShowUnlocalisedWarning("Error", "TextMate Theme could not be added.\n" + _exception.Message);
                                   }
                               });
    }

    /// <summary>
    /// Reacts to a combo selection by reading the theme from the entry's label Tag. When the theme
    /// differs from the current one, it disables the new entry's delete button, and unless the new
    /// theme is the editable default it re-enables the previous entry's delete button. It then
    /// switches the theme and raises OnValueChanged. The scope view is always rebuilt.
    /// </summary>
    private void CurrentTheme_OnChange(GUIBase _selection)
    {
        var theme = (TextMateTheme)_selection.FindGadget<Label>("ce2themeentry_label").Tag;

        if (CurrentTheme.Uuid != theme.Uuid)
        {
            // Entries showing the outgoing theme; the list is empty when that theme has no entry,
            // for example the hidden built-in default.
            var currentThemeNull = cbSetting.SelectionListBox.Items.Where(_g => (_g.FindGadget<Label>("ce2themeentry_label").Tag as TextMateTheme).Uuid == CurrentTheme.Uuid).ToList();

            _selection.FindGadget<Button>("ce2themeentry_deletebutton").RequestDisabled = true;

            if (theme.Uuid != editableDefaultTheme.Uuid && currentThemeNull.Count > 0)
                currentThemeNull[0].FindGadget<Button>("ce2themeentry_deletebutton").RequestDisabled = false;

            CurrentTheme = theme;

            if (theme.Uuid == editableDefaultTheme.Uuid)
                TextEditorPanel.Theme.DirtyTextEditorTheme();

            OnValueChanged.Throw(CurrentTheme.Name);
        }

        RefreshScopesView();

        // Cleared even when the same theme was picked again, so GetSettings skips saving until the
        // next edit.
        isThemeDirty = false;
    }

    /// <summary>
    /// Shows the current theme in the panel. Each colour button gets the theme's colour, or
    /// transparent when the colour is null. Every scope row below header row 0 is then rebuilt with
    /// a preview label, foreground and background buttons, and bold, italic and underline check
    /// boxes that write back into the rule. Finally the gadget's height is resized to fit.
    /// </summary>
    private void RefreshScopesView()
    {
        var readonlyNow = CurrentTheme.IsReadonly;

        // The readonly notice is enabled only while the current theme is readonly.
        lblReadonly.RequestDisabled = !readonlyNow;

        colorBackground.SelectedColour = CurrentTheme.Background ?? Colour.Transparent;
        colorForeground.SelectedColour = CurrentTheme.Foreground ?? Colour.Transparent;
        colorCaret.SelectedColour      = CurrentTheme.Caret ?? Colour.Transparent;

        colorLineHighlight.SelectedColour  = CurrentTheme.LineHighlight ?? Colour.Transparent;
        colorSelection.SelectedColour      = CurrentTheme.Selection ?? Colour.Transparent;
        colorMatchHighlight.SelectedColour = CurrentTheme.MatchHighlight ?? Colour.Transparent;

        colorGutterBackground.SelectedColour       = CurrentTheme.GutterBackground ?? Colour.Transparent;
        colorGutterForeground.SelectedColour       = CurrentTheme.GutterForeground ?? Colour.Transparent;
        colorGutterDivider.SelectedColour          = CurrentTheme.GutterDivider ?? Colour.Transparent;
        colorGutterToggleableRail.SelectedColour   = CurrentTheme.GutterToggleableRail ?? Colour.Transparent;
        colorGutterDocumentDivider.SelectedColour  = CurrentTheme.GutterDocumentDivider ?? Colour.Transparent;

        // Row 0 is the header and is kept; every rule row is removed and rebuilt.
        while (gridScopes.NumRows > 1)
            gridScopes.RemoveRow(1);

        foreach (var rule in CurrentTheme.Rules)
        {
            var gridRow = gridScopes.NumRows;

            var fg = rule.Foreground ?? Colour.Transparent;
            var bg = rule.Background ?? Colour.Transparent;
            // A style of Unset counts as having none of the flags, whatever its bits.
            var b = rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Bold)      != 0;
            var i = rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Italic)    != 0;
            var u = rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Underline) != 0;

            // With a name the caption is "Name - Scope", for example "Comment - comment.line";
            // with a null name it is only the scope. string.Join turns null items into empty
            // strings, so bold plus underline gives "Bold,,Underline" and no style gives ",,".
            var lblScope = new Label2(rule.Name == null ? rule.Scope : rule.Name + " - " + rule.Scope)
                           {
                               Left      = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                               Top       = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                               FontName  = TextEditorPanel.Theme.Font.Face,
                               FontSize  = TextEditorPanel.Theme.Font.Size,
                               FontStyleName = string.Join(',', b ? "Bold" : null, i ? "Italic" : null, u ? "Underline" : null),
                               ContentColour = fg,
                               BgColour      = bg
                           };

            var csbForeground = new ColourSelectButton() { SelectedColour = rule.Foreground ?? Colour.Transparent };
            var csbBackground = new ColourSelectButton() { SelectedColour = rule.Background ?? Colour.Transparent };

            var cbBold      = new CheckBox() { Checked = b };
            var cbItalic    = new CheckBox() { Checked = i };
            var cbUnderline = new CheckBox() { Checked = u };

            // Double-clicking edits an existing rule in place; it passes no onOk, so the rows are
            // not rebuilt.
            lblScope.OnMouseLeftDoubleClick.DoEveryTime((_, _, _) => { ShowScopeDetailsDialog(rule, null); });

            // Pushes the hand cursor only if no cursor is held, so entering another label does not
            // push a second one.
            lblScope.OnEnter.DoEveryTime((_f, _f1, _eMouseButtons) =>
                                         {
                                             if (cursorId == -1)
                                                 cursorId = IDE.WindowManager.PushCursor(MouseCursor.Hand);
                                         });

            lblScope.OnLeave.DoEveryTime((_f, _f1, _eMouseButtons) =>
                                         {
                                             if (cursorId == -1)
                                                 return;

                                             IDE.WindowManager.RemoveCursor(cursorId);
                                             cursorId = -1;
                                         });

            // Turns on mouse event handling for the label, which the double-click and hover
            // handlers above rely on.
            lblScope.GUIFlags |= eGUIFlags.HandleMouseEvents;

            csbForeground.OnValueChanged.DoEveryTime(_ =>
            {
                rule.Foreground       = csbForeground.SelectedColour;
                lblScope.ContentColour = csbForeground.SelectedColour;
                NotifyDirty();
            });
            csbBackground.OnValueChanged.DoEveryTime(_ =>
            {
                rule.Background    = csbBackground.SelectedColour;
                lblScope.BgColour = csbBackground.SelectedColour;
                NotifyDirty();
            });

            cbBold.OnValueChanged.DoEveryTime(_ =>
                                              {
                                                  // Sets or clears only the bold bit; for example,
                                                  // unchecking bold on a Bold|Italic rule leaves
                                                  // Italic, and the caption style is rebuilt from the
                                                  // result.
                                                  rule.FontStyle = cbBold.Checked ? rule.FontStyle | FontStyle.Bold : rule.FontStyle & ~FontStyle.Bold;

                                                  lblScope.FontStyleName = string.Join(',',
                                                                         rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Bold)      != 0 ? "Bold"      : null,
                                                                         rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Italic)    != 0 ? "Italic"    : null,
                                                                         rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Underline) != 0 ? "Underline" : null);
                                                  NotifyDirty();
                                              });
            cbItalic.OnValueChanged.DoEveryTime(_ =>
                                                {
                                                    rule.FontStyle = cbItalic.Checked ? rule.FontStyle | FontStyle.Italic : rule.FontStyle & ~FontStyle.Italic;

                                                    lblScope.FontStyleName = string.Join(',',
                                                                                         rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Bold)      != 0 ? "Bold"      : null,
                                                                                         rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Italic)    != 0 ? "Italic"    : null,
                                                                                         rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Underline) != 0 ? "Underline" : null);
                                                    NotifyDirty();
                                                });
            cbUnderline.OnValueChanged.DoEveryTime(_ =>
                                                   {
                                                       rule.FontStyle = cbUnderline.Checked ? rule.FontStyle | FontStyle.Underline : rule.FontStyle & ~FontStyle.Underline;
                                                       
                                                       lblScope.FontStyleName = string.Join(',',
                                                                                            rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Bold)      != 0 ? "Bold"      : null,
                                                                                            rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Italic)    != 0 ? "Italic"    : null,
                                                                                            rule.FontStyle != FontStyle.Unset && (rule.FontStyle & FontStyle.Underline) != 0 ? "Underline" : null);
                                                       NotifyDirty();
                                                   });

            // Each rule row is 24 pixels high and is appended after the existing rows; columns 0
            // to 5 are filled below.
            gridScopes.InsertRow(gridRow, new GridLayout(24, eGridLayoutMode.Pixel));

            gridScopes[0, gridRow] = lblScope;
            gridScopes[1, gridRow] = csbForeground;
            gridScopes[2, gridRow] = csbBackground;
            gridScopes[3, gridRow] = cbBold;
            gridScopes[4, gridRow] = cbItalic;
            gridScopes[5, gridRow] = cbUnderline;
        }

        // Updates the grid first so its clip rect includes the new rows before the height is
        // measured.
        EarlyUpdateChildGadget(gridScopes, true, true);

        // The grid's screen height is converted back to layout pixels, and fixed allowances of 432
        // and 16 are added. Example: a 200 px grid at a conversion of 2 gives 100 + 448 = 548.
        Height = new GUIAlignmentInput(gridScopes.AbsoluteClipRect.h / GUILayout.DPIPixelToScreenConversion + 432f + 16f, eGUIAlignmentMode.Pixel);
        DirtyLayout();
    }

    /// <inheritdoc />
    public object GetSettings()
    {
        // Returns the preference value. The built-in default is first replaced by its editable
        // copy, so the value names the copy. A dirty theme is saved and reloaded by name, and the
        // matching combo entry is selected and its caption returned; a matching entry is expected
        // to exist.
        if (CurrentTheme.Name == TextMateThemeManager.Default.Name)
            CurrentTheme = editableDefaultTheme;

        if (isThemeDirty)
        {
            // Save, then Refresh, then lookup by name, so the current theme and the rows reflect
            // what was written.
            CurrentTheme.Save();

            TextMateThemeManager.Refresh();
            CurrentTheme = TextMateThemeManager.GetThemeViaName(CurrentTheme.Name);

            RefreshScopesView();
        }

        // Finds the entry whose Tag shares the current theme's Uuid; its caption is the theme name
        // returned as the setting.
        var selected = cbSetting.SelectionListBox.Items.Where(_g => (_g.FindGadget<Label>("ce2themeentry_label").Tag as TextMateTheme).Uuid == CurrentTheme.Uuid).ToList();
        cbSetting.SelectionListBox.SelectSingleGadget(selected[0]);
        cbSetting.DirtyLayout();

        return selected[0].FindGadget<Label>("ce2themeentry_label").Caption;
    }

    /// <inheritdoc />
    public void UpdateValue(Preference _pref)
    {
        // [INFO] We don't need this, for Text Style settings.
    }

    /// <summary>
    /// Raises OnValueChanged only when someone is listening, passing the theme name or null, and
    /// always sets the dirty flag.
    /// </summary>
    private void NotifyDirty()
    {
        if (OnValueChanged.HasListeners)
            OnValueChanged.Throw(CurrentTheme?.Name);

        isThemeDirty = true;
    }

    /// <summary>
    /// Opens a window for editing a rule's name and scope. The rule changes only on OK: the trimmed
    /// text is written, then onOk runs, then NotifyDirty. Cancel only puts the text boxes back; the
    /// rule stays as it was. A null rule throws.
    /// </summary>
    private void ShowScopeDetailsDialog(ThemeRule rule, ButtonClick onOk)
    {
        if (rule == null)
            throw new ArgumentNullException(nameof(rule));

        var prevName = rule.Name;
        var prevScope = rule.Scope;

        var window = new Window(eWindowFlags.CloseButton)
                     {
                         LocaliseTitle = "TextMateTheme_ScopeDetails",
                         Width = new GUIAlignmentInput(440, eGUIAlignmentMode.Pixel),
                         Height = new GUIAlignmentInput(128, eGUIAlignmentMode.Pixel)
                     };

        LayoutManager.AddLayout(window, LayoutManager.RetrieveLayoutID("settings_layout_textmatetheme_scopedialog"));
        window.LayoutCreated();
        // Adds the layout's containingPanel to the window's children.
        window.AddChildGadget(window.FindGadget("containingPanel"));

        var btnOk      = window.FindGadget<Button>("btnOK");
        var btnCancel  = window.FindGadget<Button>("btnCancel");

        var tbName  = window.FindGadget<TextBox>("tbName");
        var tbScopes = window.FindGadget<TextBox>("tbScopes");

        tbName.Text = rule.Name;
        tbScopes.Text = rule.Scope;

        btnOk.OnButtonClick.DoEveryTime(() =>
        {
            // Leading and trailing whitespace is trimmed, so "  comment " is stored as "comment".
            rule.Name  = tbName.Text.Trim();
            rule.Scope = tbScopes.Text.Trim();

            // onOk runs before NotifyDirty, so a new rule is already added and shown when the
            // change is raised.
            onOk?.Invoke();
            
            NotifyDirty();
            window.Close(eWindowCloseReason.Cancel);
        });

        btnCancel.OnButtonClick.DoEveryTime(() =>
        {
            tbName.Text = prevName;
            tbScopes.Text = prevScope;
            window.Close(eWindowCloseReason.Cancel);
        });

        IDE.WindowManager.AddWindow(window, false, true);
        IDE.WindowManager.SetFocus(tbName, true);

        // Selects the whole name so typing replaces it, and places the text cursor at its end.
        tbName.SelectAll();
        tbName.SetTextCursorToEnd();
    }

    /// <summary>
    /// Same dialog pattern as the scope dialog, but it edits only the theme name: OK trims and
    /// stores the name, runs onOk and marks the theme dirty, while Cancel only puts back the text
    /// box.
    /// </summary>
    private void ShowThemeDetailsDialog(TextMateTheme theme, ButtonClick onOk)
    {
        var window = new Window(eWindowFlags.CloseButton)
                     {
                         LocaliseTitle = "TextMateTheme_New",
                         Width = new GUIAlignmentInput(440, eGUIAlignmentMode.Pixel),
                         Height = new GUIAlignmentInput(96, eGUIAlignmentMode.Pixel)
                     };

        LayoutManager.AddLayout(window, LayoutManager.RetrieveLayoutID("settings_layout_textmatetheme_newthemedialog"));
        window.LayoutCreated();
        window.AddChildGadget(window.FindGadget("containingPanel"));

        var btnOk      = window.FindGadget<Button>("btnOK");
        var btnCancel  = window.FindGadget<Button>("btnCancel");

        var tbName  = window.FindGadget<TextBox>("tbName");
        
        var prevName = theme.Name;
        tbName.Text = theme.Name;

        btnOk.OnButtonClick.DoEveryTime(() =>
        {
            theme.Name  = tbName.Text.Trim();

            onOk?.Invoke();
            
            NotifyDirty();
            window.Close(eWindowCloseReason.Cancel);
        });

        btnCancel.OnButtonClick.DoEveryTime(() =>
        {
            tbName.Text = prevName;
            window.Close(eWindowCloseReason.Cancel);
        });

        IDE.WindowManager.AddWindow(window, false, true);
        IDE.WindowManager.SetFocus(tbName, true);

        tbName.SelectAll();
        tbName.SetTextCursorToEnd();
    }

    /// <summary>
    /// Switches a container between blocked and editable. While blocked, the container takes mouse
    /// events and shows the "No" cursor on hover, and its children stop handling mouse events;
    /// otherwise the container stops handling mouse events and the children handle them again.
    /// Handlers are removed first, so a later false call drops them and repeated true calls do not
    /// add them twice.
    /// </summary>
    private void SetReadonly(bool isReadonly, GUIBase container, params GUIBase[] children)
    {
        container.OnEnter.Remove(Blocked);
        container.OnLeave.Remove(FreeCursor);

        if (isReadonly)
        {
            container.GUIFlags |= eGUIFlags.HandleMouseEvents;

            container.OnEnter.DoEveryTime(Blocked);
            container.OnLeave.DoEveryTime(FreeCursor);

            foreach (var child in children)
                child.GUIFlags &= ~eGUIFlags.HandleMouseEvents;
        }
        else
        {
            container.GUIFlags &= ~eGUIFlags.HandleMouseEvents;

            foreach (var child in children)
                child.GUIFlags |= eGUIFlags.HandleMouseEvents;
        }

        return;

        // Uses the same cursorId as the scope labels, so a cursor pushed by either kind of handler
        // is never pushed twice.
        void Blocked(float _f, float _f1, eMouseButtons _eMouseButtons)
        {
            if (cursorId == -1)
                cursorId = IDE.WindowManager.PushCursor(MouseCursor.No);
        }

        void FreeCursor(float _f, float _f1, eMouseButtons _eMouseButtons)
        {
            if (cursorId == -1) 
                return;

            IDE.WindowManager.RemoveCursor(cursorId);
            cursorId = -1;
        }
    }
}
