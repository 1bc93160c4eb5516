/*
 * Keeps two deletion-confirmation choices in step with the preferences manager. The constructor
 * first sets both choices to show the dialog. It then subscribes to PreferencesManager.OnChange.
 * When any change name in a batch starts with "Extension Editor", every property marked with a
 * Prefs attribute is read again by reflection from its preference key. OnChange listeners are then
 * notified once.
 */
using SolbeTec.GUI.Gadgets;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    public class ExtensionEditorSettings
    {
        #region Confirmation Preferences
        public const string ConfirmFileDelete = "cloud.Extension Editor.Confirm Dialogs.FileDeleteConfirm";
        public const string ConfirmProxyDelete = "cloud.Extension Editor.Confirm Dialogs.ProxyFileDeleteConfirm";

        /// <summary>
        /// The Prefs attribute links this property to its preference key, caption and localisation
        /// key; the constructor's reflection loop uses full_name from it to reload the value.
        /// </summary>
        [Prefs(ConfirmFileDelete, "Automatic button choice on file deletion", "ExtensionEditor_ButtonChoiceOnFileDeletion",
            ePrefType.Enum, new object[] { false, false })]
        public ConfirmDialog.eStandardAcceptancePreference fileDeleteConfirm { get; set; }

        [Prefs(ConfirmProxyDelete, "Automatic button choice on proxy deletion", "ExtensionEditor_ButtonChoiceOnProxyDeletion",
            ePrefType.Enum, new object[] { false, false })]
        public ConfirmDialog.eStandardAcceptancePreference proxyDeleteConfirm { get; set; }

        #endregion

        public WeakEvent<SettingsChanged> OnChange { get; } = new WeakEvent<SettingsChanged>();

        public ExtensionEditorSettings()
        {
            fileDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            proxyDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            PreferencesManager.OnChange.DoEveryTime(_changes =>
            {
                foreach (string prefsChange in _changes)
                {
                    if (prefsChange.StartsWith("Extension Editor"))
                    {
                        // GetProperties returns every public property, including OnChange; only
                        // the ones carrying a Prefs attribute pass the null check and get
                        // reloaded.
                        PropertyInfo[] props = GetType().GetProperties();

                        foreach (PropertyInfo t in props)
                        {
                            Prefs att = t.GetCustomAttribute<Prefs>();
                            if (att != null)
                            {
                                // The setting is fetched as a plain object and passed to the
                                // property's setter, so the stored value must fit the property's
                                // enum type.
                                object[] args = { PreferencesManager.GetSetting<object>(att.full_name) };
                                t.SetMethod.Invoke(this, args);
                            }
                        }
                        if (OnChange.HasListeners)
                        {
                            OnChange.Throw();
                        }
                        // Breaking after the first matching change name means a batch with several
                        // Extension Editor changes reloads and notifies only once.
                        break;
                    }
                }
            });
        }

        public delegate void SettingsChanged();
    }
}
