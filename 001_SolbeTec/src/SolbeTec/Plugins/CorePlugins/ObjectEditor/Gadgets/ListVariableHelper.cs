using System;
using System.Collections.Generic;
using OpenTK;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    /// <summary>
    /// Choice-list variable input: a single-choice combo, or a checkbox per item when multiselect
    /// is on.
    /// </summary>
    internal class ListVariableHelper : IVariableHelper
    {
        //these are what we're actually modifying, dependenciing on if its an override or not
        private GMObjectProperty_Controller m_baseProperty;
        private GMOverriddenProperty_Controller m_actualProperty;

        private ComboBox m_combo;

        private GUIBase m_root;
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _baseProperty)
        {
            m_root = _root;

            m_baseProperty = _baseProperty;
            m_baseProperty.OnChange += PropertyChanged;
            // Unhooks from both properties on destroy so later property changes do not reach a
            // removed combo.
            m_root.OnDestroyed += (GUIBase _source) =>
            {
                if (m_baseProperty != null)
                {
                    m_baseProperty.OnChange -= PropertyChanged;
                }

                if (m_actualProperty != null)
                {
                    m_actualProperty.OnChange -= PropertyChanged;
                }
            };

            m_combo = _root as ComboBox;

            if(m_combo == null)
            {
                //firstly need to find the base combobox
                m_combo = _root.FindGadget<ComboBox>("input");
            }

            m_combo.IsFlagMode = m_baseProperty.multiselect;

            UpdateListItems();
        }

        private void PropertyChanged(object _sender, string _propertyname)
        {
            switch (_propertyname)
            {
                case "multiselect":
                    m_combo.IsFlagMode = m_baseProperty.multiselect;
                    UpdateListItems();
                    break;

                case "listItems":
                    UpdateListItems();
                    break;
            }
        }

        private void UpdateListItems()
        {
            IList<string> items = m_baseProperty.listItems;
            string value = m_actualProperty != null ? m_actualProperty.value : m_baseProperty.value;

            //if overriden and not multiselect, ensure it isn't something that doesn't exist in the list.
            if(!m_baseProperty.multiselect && items != null && items.Count > 0 && items.IndexOf(value) < 0)
            {
                //find the nearest index to the one selected
                int newIndex = MathHelper.Clamp(m_combo.SelectionListBox.GetStringItems().IndexOf(value),0,items.Count-1);

                //reset value
                value = items[newIndex];

                // Writes to whichever property is being edited; this raises change events while
                // the combo still shows its old items.
                if (m_actualProperty != null) { m_actualProperty.value = value; }
                else { m_baseProperty.value = value; }
            }

            // The flag marks the clearing as internal, so it is not treated as the user emptying
            // the value.
            m_combo.GUIFlags |= eGUIFlags.PropertyChanging;
            m_combo.RemoveAllItems(true);
            m_combo.GUIFlags &= ~eGUIFlags.PropertyChanging;

            if (items != null)
            {
                if(!m_baseProperty.multiselect)
                {
                    m_combo.SelectionListBox.AddList(items);
                }
                else
                {
                    foreach (string item in items)
                    {
                        CheckBox checkbox = new CheckBox(item);
                        checkbox.Tag = item;
                        // The combo stays visible in the tree, so the display refresh relies on
                        // the combo's active state rather than hover state.
                        checkbox.OnUpdated += (bool _value) =>
                        {
                            //since the combo is shown at all times when the checkbox is used in the treeview, we have to check the actual value of the mouse
                            //just using IsMouseOver doesn't cover the case where the mouse is still and enter/leave events may occur which will mean that things will be invalid
                            //and we can't just directly reference the state because the button maybe hovering over another checkbox when re-enabled
                            m_combo.UpdateFlagModeDisplay(!m_combo.Deactivated);
                        };

                        m_combo.AddItem(checkbox);
                    }
                }
            }

            // The value is applied with the persistent string format flag set only for this call.
            m_combo.GUIFlags |= eGUIFlags.PersistentStringFormat;
            m_combo.ValueFromString(value);
            m_combo.GUIFlags &= ~eGUIFlags.PersistentStringFormat;
        }

        /// <summary>
        /// Swaps change subscription to the new override so list edits revalidate its value.
        /// </summary>
        public void Override(GMOverriddenProperty_Controller _override)
        {
            //remove previous links
            if (m_actualProperty != null) { m_actualProperty.OnChange -= PropertyChanged; }
            m_actualProperty = _override;
            if (m_actualProperty != null) { m_actualProperty.OnChange += PropertyChanged; }

            //activate all children
            List<GUIBase> gadgets = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), gadgets, true);
            gadgets.Add(m_root);

            foreach (GUIBase gadget in gadgets)
            {
                gadget.Deactivated = false;
            }
        }

        /// <summary>
        /// Drops the override and disables the whole editor; values are then read from the base
        /// property.
        /// </summary>
        public void Revoke()
        {
            if (m_actualProperty != null) { m_actualProperty.OnChange -= PropertyChanged; m_actualProperty = null; }

            //deactivate all children
            List<GUIBase> gadgets = new List<GUIBase>();
            m_root.FindGadgets(typeof(GUIBase), gadgets, true);
            gadgets.Add(m_root);

            foreach (GUIBase gadget in gadgets)
            {
                gadget.Deactivated = true;
            }
        }
    }
}
