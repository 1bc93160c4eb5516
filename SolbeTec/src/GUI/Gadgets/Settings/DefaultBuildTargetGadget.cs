/*
 * A settings row that lets the user pick the default build target platform from a combo box and
 * reports it through GetSettings as the platform tag string. Initialise hooks rendering, a
 * one-shot layout handler and the IDE licence-change event, and unhooks all three on destroy. It
 * then loads the shared combobox layout and calls LayoutCreated to fire ThisLayoutCreated. That
 * handler captions the label, tracks selection changes into m_setting and fills the list through
 * RefreshTargets, which licence changes also rerun. When the saved value is absent from the list,
 * the selection falls back to the host OS platform, then to the first item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.default_build_target_gadget)]
    internal sealed class DefaultBuildTargetGadget : StackPanel, ISettingsGadget
    {
        #region Fields

        /// <summary>
        /// Platform tag of the current choice, taken from the preference at start and replaced only
        /// by Combobox_Updated.
        /// </summary>
        private string                            m_setting;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        #endregion

        #region ISettingsGadget

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            this.OnRender.DoEveryTime(RenderContent);
            this.OnLayoutCreated.DoOnce(ThisLayoutCreated);
            IDE.OnLicenseChanged.DoEveryTime(RefreshTargets);
            // Unregistering here stops the IDE-wide licence event from calling RefreshTargets on a
            // destroyed gadget.
            this.OnDestroyed.DoOnce(_ =>
            {
                this.OnRender.Remove(RenderContent);
                IDE.OnLicenseChanged.Remove(RefreshTargets);
                this.OnLayoutCreated.Remove(ThisLayoutCreated);
            });

            // A non-string preference value gives null here, which matches no tag and so drives
            // the fallback selection.
            m_setting = _pref.value as string;
            ResizeMode = eStackPanelResizeMode.ResizeAll;

            // Create child layout
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_combobox")));
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {
            var lLabel = this.FindGadget<Label>("setting_name", true);
            lLabel.LocalisationCaption = "default_build_target";

            var lValueField = this.FindGadget<ComboBox>("setting_value", true);
            if (lValueField != null)
            {
                lValueField.OnSelectionChange.DoEveryTime(Combobox_Updated);
            }

            RefreshTargets();
        }
        
        private void RefreshTargets()
        {
            var lValueField = this.FindGadget<ComboBox>("setting_value", true);
            
            if (lValueField == null) return;
            
            // Clearing first lets licence changes rebuild the list without duplicate entries.
            lValueField.SelectionListBox.RemoveAllListItems(false);

            var unusedModules    = new ModulesAvailabilityManager().GetUnusedModules().ToList();
            var hasSelectedValue = false;

            foreach (var item in TargetManager.UserAllowedPlatforms)
            {
                // Platforms whose lowercase name appears among the unused modules are skipped, as
                // is the "cronus" entry; the item keeps its original case as the Tag.
                if (unusedModules.Contains(item.ToLower()) || item == "cronus") continue;
                var lOption  = new Label(Language.GetString("TargetSelection_Platform_" + item));
                lOption.Tag  = item;
                lValueField.AddItem(lOption);
                
                if (item == m_setting)
                {
                    lValueField.SelectionListBox.SelectLastItem();
                    hasSelectedValue = true;
                }
            }

            // Example: on Linux with no stored match, the item tagged "Linux" is chosen if it was
            // listed, and otherwise the first listed platform is.
            if (!hasSelectedValue)
            {
                string defaultTarget;
                if (global::Core.CoreOS.System.Platform.OSType == OSType.MacOS)
                    defaultTarget = "Mac";
                else if (global::Core.CoreOS.System.Platform.OSType == OSType.Linux)
                    defaultTarget = "Linux";
                else
                    defaultTarget = "Windows";

                var defaultTargetGadget = lValueField.SelectionListBox.Items.FirstOrDefault(_g => _g.Tag as string == defaultTarget);
                if (defaultTargetGadget != null)
                    lValueField.SelectionListBox.SelectSingleGadget(defaultTargetGadget);

                // If nothing selected set the first item
                if (!lValueField.SelectionListBox.GadgetSelections.Any())
                {
                    lValueField.SelectionListBox.SelectFirstItem();
                }
            }

            // Selection changes are forwarded only if something already listens when the list is
            // built.
            if (!this.OnValueChanged.HasListeners) return;
            lValueField.OnValueChanged.DoEveryTime(delegate (string value)
            {
                OnValueChanged.Throw(value);
            });
        }

        /// <summary>
        /// Stores the Tag (platform id) of the chosen label, not its localised caption; items that
        /// are not a Label are ignored.
        /// </summary>
        private void Combobox_Updated(GUIBase _item)
        {
            var item  = _item as Label;
            if (item != null)
            {
                m_setting = item.Tag as string;
            }
        }

        public object GetSettings()
        {
            return m_setting;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion

        #region Construction

        public DefaultBuildTargetGadget()
        {
        }

        #endregion
    }
}
