/*
 * Edits the theme's colour palette as a stack of colour-select rows and writes the edits back into
 * the current theme. Initialise sizes the grid, registers render and layout-created handlers and
 * loads the theme editor layout. ThisLayoutCreated then fills the "palette" stack panel with one
 * row per colour of a fresh SkinTheme. Each row's colour button forwards edits to OnValueChanged
 * and records them in mSettings. GetSettings either resets to the skin's default theme or applies
 * the recorded edits, then saves the theme and queues a skin reload; both of its return paths give
 * "current".
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Themes;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings;

[SettingsGadget(ePrefType.theme_editor_gadget, null)]
class ThemeEditorGadget : Grid, ISettingsGadget
{
    private StackPanel mPalette = null;

    private Dictionary<string, string> mSettings;
	private SkinTheme mTheme;

    public ref WeakEventStruct<InputValueChanged> OnValueChanged
    {
        get { return ref m_backing_OnValueChanged; }
    }

    public ref WeakEventStruct<InputValueChanged> OnForceSave
    {
        get { return ref m_backing_OnForceSave; }
    }

    private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
    private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

    public object GetSettings()
    {
        // The reset path is taken only when this machine preference holds exactly "default".
        bool isDefault = (PreferencesManager.Get<string>("machine.Theme Editor.theme_editor", false) == "default");
        bool changed = false;

        if (isDefault)
        {
            SkinTheme defaultTheme = ThemeManager.DefaultTheme;
			
            string skinDefaultThemePath = RalvoVel.Combine("${current_skin}", "Themes", "default_theme.json").Expand();
            try
            {
                // If the skin has no default_theme.json, ThemeManager.DefaultTheme is used
                // unchanged.
                if (File.Exists(skinDefaultThemePath)) defaultTheme = JsonConvert.DeserializeObject<SkinTheme>(File.ReadAllText(skinDefaultThemePath));
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Failed to load theme at '{0}', with exception '{1}'", skinDefaultThemePath, e.Message);
                // On a parse failure, the error dialog waits for the next post-layout pass, and
                // the method returns before mTheme or the current theme is touched.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    MessageDialog.ShowError("ThemeError_MissingComma", null, skinDefaultThemePath);
                });

                YYDebug.BreakDebugger(null);
                return "current";
            }

            mTheme = defaultTheme;
			
			// Renaming the theme here means SaveTheme below writes it as "current_theme".
			mTheme.ThemeName = "current_theme";
        }
        else
        {
            mTheme = new SkinTheme(false);
            // Only keys already in the fresh palette whose value differs set changed. For example,
            // if mSettings holds "a" → "#FF0000" and the palette already has that value, nothing
            // is saved. Keys missing from the palette are skipped.
            foreach (var kv in mSettings)
            {
                if (mTheme.ColourPalette.TryGetValue(kv.Key, out string val))
				{
					if (val != kv.Value)
					{
						mTheme.ColourPalette[kv.Key] = kv.Value;
						changed = true;
					}
                }
            }
        }

        // The reset path saves and reloads even when no colour differs.
        if (changed || isDefault)
        {
            ThemeManager.CurrentTheme.ColourPalette = mTheme.ColourPalette;

            ThemeManager.SaveTheme(mTheme.ThemeName);

            // The skin reload is queued to run once after the next layout pass, not immediately.
            WindowManager.OnPostLayout.DoOnce(
                () =>
                {
                    IDE.ReloadSkin(("${current_skin}").Expand());
                }
            );
        }

        return "current";
    }

    public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
    {
        mSettings = new Dictionary<string, string>();

        OnRender.DoEveryTime(this.RenderContent);


        OnLayoutCreated.DoOnce(this.ThisLayoutCreated);

		Width = GUIMeasurement.DpiPixels(600);

		GridResizeMode = eGridResizeMode.ResizeGrid;

		// Four rows, each in Auto mode with a size of 0.
		GridRowLayout = ListExtensions.GenerateArray<GridLayout>(() => new GridLayout(0.0f, eGridLayoutMode.Auto), 4);
		
		this.AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_theme_editor")));

		LayoutCreated();
	}
	
	private void ThisLayoutCreated()
	{
		// When the layout is created again, the old rows are removed so entries are not
		// duplicated.
		if (mPalette != null)
		{
			mPalette.RemoveStackedGadgets(false);
		}
		
		mPalette = this.FindGadget<StackPanel>("palette");

		mTheme = new SkinTheme(false);
		var palette = mTheme.ColourPalette;
		
		if (mPalette != null)
		{
            foreach (var kvp in palette)
            {
                mPalette.AddGadget(AddEntry(kvp.Key, kvp.Value));
            }
		}

		var theme_name = this.FindGadget<Label>("theme_name");
		theme_name.Caption = mTheme.ThemeName;

		var skin_name  = this.FindGadget<Label>("skin_name");
		skin_name.Caption = mTheme.SkinName;

        var version_tag = this.FindGadget<Label>("version");
        version_tag.Caption = mTheme.VersionTag;

        DirtyLayout();
	}

    private Grid AddEntry(string _label, string _colour_name)
    {
        var entry = LayoutManager.CreateLayout("settings_layout_theme_entry")[0] as Grid;

        var entry_label = entry.FindGadget<Label>("entry_label");
        var entry_init = entry.FindGadget<ColourSelectButton>("entry_colour");

        Colour _Colour = new Colour(_colour_name);
        entry_init.SelectedColour = _Colour;
        entry_label.Caption = _label;

        // The row's handler is attached only if OnValueChanged already has listeners when the row
        // is built. Otherwise, edits on that row are neither forwarded nor stored in mSettings.
        if (OnValueChanged.HasListeners && entry_init != null)
        {
            entry_init.OnValueChanged.DoEveryTime(value =>
            {
                OnValueChanged.Throw(value);
                // The caption is the palette key, so GetSettings can match this entry against
                // ColourPalette.
                mSettings[entry_label.Caption] = value;
            });
        }

        return entry;
    }

    /// <summary>
    /// Preference changes are not pushed into the palette rows.
    /// </summary>
    public void UpdateValue(Preference _pref)
    {
	}
}
