/*
 * Presents an extension option's list of choices in a combo box bound to either its default or its
 * current value. Setup subscribes to the option's change notifications and refills the combo
 * whenever listItems changes. Destroy drops that subscription and also runs when the root gadget
 * is destroyed. UpdateListItems repairs a value that is no longer in the list before reselecting
 * it.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

internal class ListVariableHelper : IOptionInputHelper
{
    private GMExtensionOption m_baseProperty;
    private ComboBox m_combo;
    private GUIBase m_root;
    public GUIBase ValueGadget => m_combo;

    public void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _baseProperty, bool fromOptionWindow = true)
    {
        m_root = _root;
        this.m_baseProperty = _baseProperty;
        this.m_baseProperty.StartWatchingForChange(PropertyChanged);
        // Ties unsubscribing to the gadget's lifetime, so the option stops notifying a helper
        // whose gadgets are gone.
        m_root.OnDestroyed.DoEveryTime(delegate
        {
            Destroy();
        });
        m_combo = _root as ComboBox;
        if (m_combo == null)
        {
            m_combo = _root.FindGadget<ComboBox>("input");
        }
        m_combo.BindPropertyName = (fromOptionWindow ? "defaultValue" : "value");
        UpdateListItems();
    }

    public void Destroy()
    {
        m_baseProperty?.StopWatchingForChange(PropertyChanged);
        m_baseProperty = null;
    }

    private void PropertyChanged(object _sender, string _propertyname)
    {
        // Destroy sets m_baseProperty to null, so notifications that arrive later are ignored.
        if (m_baseProperty != null && _propertyname == "listItems")
        {
            UpdateListItems();
        }
    }

    private void UpdateListItems()
    {
        List<string> listItems = m_baseProperty.listItems;
        string value = m_baseProperty.value;
        // When the value is missing from a non-empty list, its position among the old combo
        // entries picks the replacement, clamped into range. For example, old entries [a,b,c] with
        // value "b" and new list [x,y] give index 1, so "y"; a value found nowhere (-1) becomes
        // index 0.
        if (listItems != null && listItems.Count > 0 && listItems.IndexOf(value) < 0)
        {
            int idx = MathHelper.Clamp(m_combo.SelectionListBox.GetStringItems().IndexOf(value), 0, listItems.Count - 1);
            value = listItems[idx];
            m_baseProperty.value = value;
        }
        // Writing to the bound property is blocked while clearing, so emptying the combo does not
        // overwrite the option's value.
        m_combo.GUIFlags |= eGUIFlags.BlockApplyToBoundProperty;
        m_combo.RemoveAllItems();
        m_combo.GUIFlags &= ~eGUIFlags.BlockApplyToBoundProperty;
        if (listItems != null)
        {
            m_combo.SelectionListBox.AddList(listItems);
        }
        // Reselecting the value is done with the NoBoundUndoAction flag set, and the flag is
        // cleared right after.
        m_combo.GUIFlags |= eGUIFlags.NoBoundUndoAction;
        m_combo.ValueFromString(value);
        m_combo.GUIFlags &= ~eGUIFlags.NoBoundUndoAction;
    }

    public void Override()
    {
        List<GUIBase> gadgets = new List<GUIBase>();
        m_root.FindGadgets(typeof(GUIBase), gadgets, _recurse: true, _includederived: true);
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = false;
        }
    }

    public void Revoke()
    {
        List<GUIBase> gadgets = new List<GUIBase>();
        m_root.FindGadgets(typeof(GUIBase), gadgets, _recurse: true, _includederived: true);
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = true;
        }
    }
}
