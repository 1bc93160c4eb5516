/*
 * Edits the colours of a skin theme and applies them to the running skin. Initialise loads the
 * "settings_layout_theme_editor" layout and hooks ThisLayoutCreated. That handler builds one
 * colour row per palette entry of a fresh SkinTheme through AddEntry and fills the name, skin and
 * version labels. A row's colour button records each pick in mSettings, keyed by the entry label,
 * and raises OnValueChanged. GetSettings either loads the skin's default_theme.json, when the
 * machine preference selects "default", or applies the recorded picks that differ from a new
 * theme's palette. If either path gives a result, it saves the theme and schedules a skin reload
 * after the next layout pass; it returns "current" in every path.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Themes;
using SolbeTec.Resources;
using Newtonsoft.Json;

namespace SolbeTec.GUI.Gadgets.Settings
{
    using ThemeManager = SolbeTec.GUI.Themes.ThemeManager;
    [SettingsGadget(ePrefType.theme_editor_gadget)]
    class ThemeEditorGadget : Grid, ISettingsGadget
    {
        private StackPanel mPalette;
        private Dictionary<string, string> mSettings;
        private SkinTheme mTheme;

        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
        #region Private Methods

        public object GetSettings()
        {
            // Default mode is chosen only when the machine preference "machine.Theme
            // Editor.theme_editor" is exactly "default".
            bool isDefaultTheme = PreferencesManager.Get<string>("machine.Theme Editor.theme_editor", false) == "default";
            bool theme_changed = false;

            if (isDefaultTheme)
            {
                // Starts from ThemeManager.DefaultTheme and replaces it only if the current skin's
                // Themes folder has a default_theme.json.
                SkinTheme theme = ThemeManager.DefaultTheme;

                // Look for default_theme.json in the current skin directory to load
                string skinDefaultThemePath = MacroExpansion.Expand(RalvoVel.Combine("${current_skin}", "Themes", "default_theme.json"));
                try
                {
                    if (System.IO.File.Exists(skinDefaultThemePath))
                    {
                        theme = JsonConvert.DeserializeObject<SkinTheme>(System.IO.File.ReadAllText(skinDefaultThemePath));
                    }
                }
                catch (Exception e)
                {
                    // On a read or parse failure, this logs the error, queues an error dialog for
                    // after layout and breaks into the debugger. It then returns "current" without
                    // changing or saving the current theme.
                    Log.WriteLine(eLog.Critical, "Failed to load theme at '{0}', with exception '{1}'", skinDefaultThemePath, e.Message);
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        MessageDialog.ShowError("ThemeError_MissingComma", null, skinDefaultThemePath);
                    });
                    YYDebug.BreakDebugger();
                    return "current";
                }
                // Renaming to "current_theme" makes SaveTheme below save under that name.
                mTheme = theme;
                mTheme.ThemeName = "current_theme";
            }
            else
            {
                // Recreate the pref from the options
                mTheme = new SkinTheme(isDefaultTheme);

                foreach (KeyValuePair<string, string> kvp in mSettings)
                {
                    // Only update those modified
                    if (mTheme.ColourPalette.TryGetValue(kvp.Key, out string? curvalue) && curvalue != kvp.Value)
                    {
                        mTheme.ColourPalette[kvp.Key] = kvp.Value;
                        theme_changed = true;
                    }
                }
            }

            // Save off the options
            if (theme_changed || isDefaultTheme)
            {
                // If this is the current theme, we need to change the theme colours
                ThemeManager.CurrentTheme.ColourPalette = mTheme.ColourPalette;
                // Saving happens whenever default mode was chosen, even if the loaded palette
                // matches the current one.
                ThemeManager.SaveTheme(mTheme.ThemeName);

                // The skin reload is deferred to the next post-layout pass and runs once.
                WindowManager.OnPostLayout.DoOnce(() => {
                    // Reload the skin to get the correct colours
                    IDE.ReloadSkin(MacroExpansion.Expand("${current_skin}"));
                });
            }
            return "current";
        }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // mSettings starts empty on each Initialise, so GetSettings applies only picks made
            // since then.
            mSettings = [];

            OnRender.DoEveryTime(RenderContent);
            // The row-building handler is registered before the layout is added and LayoutCreated
            // is called.
            OnLayoutCreated.DoOnce(ThisLayoutCreated);

            // Set initial width to something sane
            Width = GUIMeasurement.DpiPixels(600);
            GridResizeMode = eGridResizeMode.ResizeGrid;
            // The grid gets four rows, each with a default GridLayout.
            GridRowLayout = ListExtensions.GenerateArray(() => { return new GridLayout(); }, 4);
            var layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_theme_editor"));
            AddLayout(layout);

            LayoutCreated();
        }


        private void ThisLayoutCreated()
        {
            // Clears rows from an earlier build so a rebuild does not duplicate entries.
            if (mPalette != null)
            {
                mPalette.RemoveStackedGadgets();
            }

            mPalette = this.FindGadget<StackPanel>("palette", true);
            // Rows show the palette of a fresh SkinTheme, not earlier picks in mSettings.
            mTheme = new SkinTheme();

            Dictionary<string, string> theme_colours = mTheme.ColourPalette;

            if (mPalette != null)
            {
                foreach (KeyValuePair<string, string> pair in theme_colours)
                {
                    mPalette.AddGadget(AddEntry(pair.Key, pair.Value));
                }
            }

            Label themeName = this.FindGadget<Label>("theme_name", true);
            Label skinName = this.FindGadget<Label>("skin_name", true);
            Label versionTag = this.FindGadget<Label>("version", true);
            themeName.Caption = mTheme.ThemeName;
            skinName.Caption = mTheme.SkinName;
            versionTag.Caption = mTheme.VersionTag;

            // This will render and lay everything out as necessary
            DirtyLayout();
        }


        private Grid AddEntry(string _label, string _colour_name)
        {
            // Takes the first gadget of the created layout as the row grid.
            Grid grid = LayoutManager.CreateLayout("settings_layout_theme_entry")[0] as Grid;

            Label entry_label = grid.FindGadget<Label>("entry_label", true);
            ColourSelectButton colour_select = grid.FindGadget<ColourSelectButton>("entry_colour", true);
            Colour initial_colour = new Colour(_colour_name);
            colour_select.SelectedColour = initial_colour;

            entry_label.Caption = _label;

            // The colour handler is attached only if OnValueChanged already has listeners when the
            // row is built, so without them picks are neither raised nor recorded in mSettings.
            if (OnValueChanged.HasListeners && colour_select != null)
            {
                colour_select.OnValueChanged.DoEveryTime((string value) =>
                {
                    // The label caption is the palette key passed in, so the mSettings key matches
                    // the TryGetValue lookup in GetSettings.
                    OnValueChanged.Throw(value);

                    // We need to record our modifications.
                    mSettings[entry_label.Caption] = value;
                });
            }
            return grid;
        }


        /// <summary>
        /// Intentionally empty, so preference changes after Initialise do not refresh the rows.
        /// </summary>
        public void UpdateValue(Preference _pref)
        {
        }
        #endregion

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
    }
}
