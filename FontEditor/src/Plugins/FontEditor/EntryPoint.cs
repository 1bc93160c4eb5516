/*
 * Registers a plugin that adds one command to open the font editor and passes start-up and unload
 * on to the FontEditor type's static hooks. FontEditorPreferences holds the stored automatic
 * answers for three font dialogs.
 */
using CorePlugins;
using CorePlugins.Attributes;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.FontEditor {
  public sealed class EntryPoint : global::CorePlugins.IPlugin {
    public string Name {
      get { return "FontEditor"; }
    }

    public string FeatureFlag {
      get { return ""; }
    }

    /// <summary>
    /// A new list is built on each call, so the caller gets only the one command added here. The
    /// editor's own set-up runs after that command is listed.
    /// </summary>
    public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands) {
      pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();
      // typeof(FontEditor) ties this command to the editor type.
      pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_font_editor", "open_font_editor", "Open the font editor", "create", typeof(FontEditor)));
      FontEditor.PluginInitialised();
    }

    public void Unload() {
      FontEditor.Unload();
    }
  }

  public class FontEditorPreferences {
    /// <summary>
    /// These key constants also feed the Prefs attributes below, so each property's key comes from
    /// here.
    /// </summary>
    public const string PrefDialogSuccess = "machine.Font Editor.SuccessRegenerateDialog";
    public const string PrefDialogFailure = "machine.Font Editor.FailureRegenerateDialog";
    public const string PrefDialogUpgradeFont = "machine.Font Editor.UpgradeFontDialog";

    [Prefs(PrefDialogSuccess, "Automatic choice for successful font regeneration dialog", "fonteditor_pref_successregendialog")]
    public ConfirmDialog.eStandardAcceptancePreference ChoiceRegenerateDialogSuccess {
      get;
      set;
    }
    
    [Prefs(PrefDialogFailure, "Automatic choice for failed font regeneration dialog", "fonteditor_pref_errorregendialog")]
    public ConfirmDialog.eStandardAcceptancePreference ChoiceRegenerateDialogFailure {
      get;
      set;
    }

    [Prefs(PrefDialogUpgradeFont, "Automatic choice for upgrading imported legacy font", "fonteditor_pref_upgradedialog")]
    public ConfirmDialog.eStandardAcceptancePreference ChoiceUpgradeFont {
      get;
      set;
    }

    /// <summary>
    /// All three dialog choices start as Cancel.
    /// </summary>
    public FontEditorPreferences() {
      ChoiceUpgradeFont = ConfirmDialog.eStandardAcceptancePreference.Cancel;
      ChoiceRegenerateDialogSuccess = ConfirmDialog.eStandardAcceptancePreference.Cancel;
      ChoiceRegenerateDialogFailure = ConfirmDialog.eStandardAcceptancePreference.Cancel;
    }
  }
}
