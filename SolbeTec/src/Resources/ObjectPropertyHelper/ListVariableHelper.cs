/*
 * Keeps a combo box editor in step with a list-valued object property. It watches the base
 * property and, while overridden, the override too, and rebuilds the items when the list or the
 * multiselect mode changes. Setup must run first, because every other member uses the root, combo
 * and base property it stores. Override and Revoke enable or disable the editor and change which
 * property supplies the current value.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources.ObjectPropertyHelper;

class ListVariableHelper : IVariableHelper
{
    GMObjectProperty m_baseProperty = null!;
    GMOverriddenProperty? m_actualProperty = null;
    ComboBox m_combo = null!;
    GUIBase m_root = null!;

    public GUIBase ValueGadget => m_combo;

    public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _baseProperty)
    {
        m_root = _root;
        m_baseProperty = _baseProperty;
        m_baseProperty.StartWatchingForChange(PropertyChanged);
        // Destroy runs whenever the root reports destruction, dropping both change subscriptions.
        m_root.OnDestroyed.DoEveryTime((_) => Destroy());

        m_combo = _root as ComboBox ?? _root.FindGadget<ComboBox>("input");
        m_combo.IsFlagMode = m_baseProperty.multiselect;

        UpdateListItems();
    }

    public void Destroy()
    {
        m_baseProperty?.StopWatchingForChange(PropertyChanged);
        m_baseProperty = null!;

        m_actualProperty?.StopWatchingForChange(PropertyChanged);
        m_actualProperty = null;
    }

    void PropertyChanged(object? _sender, string _propertyname)
    {
        // After Destroy the base property is null, so late notifications are ignored.
        if (m_baseProperty is null)
        {
            return;
        }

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

    void UpdateListItems()
    {
        ResourceList<string>? items = m_baseProperty.listItems;
        // An attached override's value is used unless it is null, in which case the base value is
        // used.
        string currentValue = m_actualProperty?.value ?? m_baseProperty.value;

        //Validate that the current value is contained in the new list of options, if not we should change the value to prevent crashes
        if (!m_baseProperty.multiselect && items is not null && items.Count > 0)
        {
            // A single-select value missing from the new list is replaced. Its index in the
            // combo's previous items is clamped into the new range, so old index 5 with 3 new
            // items picks items[2], and a value absent from the old items as well (index -1) picks
            // items[0]. The choice is written back to whichever property supplied it.
            if (items.IndexOf(currentValue) < 0)
            {
                int selectedIndex = Core.Utils.MathHelper.Clamp(m_combo.SelectionListBox.GetStringItems().IndexOf(currentValue), 0, items.Count - 1);
                currentValue = items[selectedIndex];

                if (m_actualProperty is not null)
                {
                    m_actualProperty.value = currentValue;
                }
                else
                {
                    m_baseProperty.value = currentValue;
                }
            }
        }

        // BlockApplyToBoundProperty is raised only around clearing the items and is removed again
        // before anything is added.
        m_combo.GUIFlags |= eGUIFlags.BlockApplyToBoundProperty;
        m_combo.RemoveAllItems(true);
        m_combo.GUIFlags &= ~eGUIFlags.BlockApplyToBoundProperty;

        if (items is not null)
        {
            if (!m_baseProperty.multiselect)
            {
                m_combo.SelectionListBox.AddList(items, false);
            }
            else
            {
                // In multiselect mode each option becomes a checkbox tagged with its own text.
                foreach (string item in items)
                {
                    CheckBox cb = new CheckBox(item);
                    cb.Tag = item;
                    m_combo.AddItem(cb);
                }
            }
        }

        // The value is reapplied with NoBoundUndoAction set, after the new items exist so the
        // value can match them.
        m_combo.GUIFlags |= eGUIFlags.NoBoundUndoAction;
        m_combo.ValueFromString(currentValue);
        m_combo.GUIFlags &= ~eGUIFlags.NoBoundUndoAction;
    }

    public void Override(GMOverriddenProperty _override)
    {
        m_actualProperty?.StopWatchingForChange(PropertyChanged);
        m_actualProperty = _override;
        m_actualProperty?.StartWatchingForChange(PropertyChanged);

        List<GUIBase> gads = new();
        m_root.FindGadgets(typeof(GUIBase), gads, true, true, true);
        gads.Add(m_root);

        foreach (GUIBase gadget in gads)
        {
            gadget.Deactivated = false;
        }
    }

    public void Revoke()
    {
        if (m_actualProperty is not null)
        {
            m_actualProperty.StopWatchingForChange(PropertyChanged);
            m_actualProperty = null;
        }

        List<GUIBase> gads = new();
        m_root.FindGadgets(typeof(GUIBase), gads, true, true, true);
        gads.Add(m_root);

        foreach (GUIBase gadget in gads)
        {
            gadget.Deactivated = true;
        }
    }
}
