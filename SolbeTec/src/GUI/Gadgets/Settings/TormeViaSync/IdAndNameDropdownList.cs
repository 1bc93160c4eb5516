/*
 * A settings gadget that shows a combo box of id-and-name items, all held by a shared manager
 * object. Initialise finds the manager from the preference's parameters and builds the layout. The
 * layout-created handler then finds the combo box, hooks its change event and fills it with only
 * the item currently stored in the game options. UpdateItems and SelectPreviouslySelectedItem
 * refill the list from the manager. A user's pick is matched back to an item by its displayed text
 * and stored on the manager, and GetSettings returns that item's id.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    [SettingsGadgetAttribute(ePrefType.tormevia_sso_id_name_dropdown_list)]
    public sealed class IdAndNameDropdownList : Grid, ISettingsGadget
    {
        private ComboBox m_comboBox;
        private IReadOnlyList<ISelectionItem> items;
        private IIdAndNameInforamitonManager itemsInforamiton;
        private string localizedDescription;
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
        public override bool Deactivated {
            get => m_comboBox.Deactivated;
            set => m_comboBox.Deactivated = value;
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// When false, SelectionChanged still records the pick on the manager but does not forward
        /// OnValueChanged.
        /// </summary>
        private bool eventIsEnabled = true;
        /// <summary>
        /// Null while the manager has no selected item.
        /// </summary>
        public object GetSettings() => itemsInforamiton.SelectedItemId;

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // The manager and the description must be set before the layout is created, because
            // MyLayoutCreated reads both.
            itemsInforamiton = FindInformationManager(_pref);
            localizedDescription = _pref.Attributes.localised_description;
            StyleName = "androidoptions_tools_version";
            OnRender.DoEveryTime(new RenderCallback(RenderContent));
            // The handler is registered before the layout is added, so it is in place when
            // LayoutCreated runs below.
            OnLayoutCreated.DoEveryTime(new EmptyCallback(MyLayoutCreated));
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidtoolsversion")));
            LayoutCreated();
        }

        /// <summary>
        /// The first parameter must be a Type with a static Instance property; its value is read by
        /// reflection, and a value that is not a manager gives null.
        /// </summary>
        private IIdAndNameInforamitonManager FindInformationManager(Preference _pref)
            => (((object[])_pref.Attributes.parameters)[0] as Type).GetProperty("Instance").GetValue(null) as IIdAndNameInforamitonManager;

        public void UpdateValue(Preference _pref)
        {
        }

        private void MyLayoutCreated()
        {
            m_comboBox = this.FindGadget<ComboBox>("versionToUse");
            m_comboBox.OnValueChanged.DoEveryTime(new InputValueChanged(SelectionChanged));
            this.FindGadget<Label>("setting_label").LocalisationCaption = localizedDescription;
            InitializeComboBoxWithCurrentItem();
        }

        private void SelectionChanged(string _selection)
        {
            // First throws if no item has this displayed text; if two items share a displayed
            // text, the earlier one wins.
            itemsInforamiton.SelectedItem = items.First(item => item.DisplayedName == _selection);
            if (eventIsEnabled)
            {
                if (OnValueChanged.HasListeners)
                {
                    OnValueChanged.Throw(_selection);
                }
            }
        }

        private void InitializeComboBoxWithCurrentItem()
        {
            // Until UpdateItems is called, the combo box offers just the item saved in the
            // options.
            SetItems(new[] { itemsInforamiton.CurrentItemInGameOptions });
        }

        public void UpdateItems()
        {
            var newItems = itemsInforamiton.GetItems();
            SetItems(newItems);
        }

        private void SetItems(IReadOnlyList<ISelectionItem> newItems)
        {
            // The list is stored even when the combo box is destroyed, so later lookups in Select
            // and SelectionChanged use the newest items.
            items = newItems;
            if (m_comboBox.Destroyed)
            {
                return;
            }
            m_comboBox.RemoveAllItems();
            foreach (var item in newItems)
            {
                var label = new Label(item.DisplayedName);
                m_comboBox.AddItem(label);
            }
        }

        public void Select(ISelectionItem itemToSelect, bool throwValueChangedEvent = false)
        {
            // The match is by Id, and the list's own item is used, so its DisplayedName is the
            // exact text the combo box holds.
            var item = items.FirstOrDefault(item => item.Id == itemToSelect.Id);
            if (item == null)
            {
                return;
            }
            if (m_comboBox.Destroyed)
            {
                return;
            }
            // The flag is lowered only around the programmatic select, so any change event raised
            // during it is forwarded only if the caller asked for it.
            eventIsEnabled = throwValueChangedEvent;
            m_comboBox.SelectionListBox.SelectSingleListItem(item.DisplayedName);
            eventIsEnabled = true;
        }

        public void SelectPreviouslySelectedItem()
        {
            UpdateItems();
            // Falls back to the options' item when the user has not picked one yet.
            Select(itemsInforamiton.SelectedItem ?? itemsInforamiton.CurrentItemInGameOptions);
        }
    }
}
