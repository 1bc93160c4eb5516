/*
 * Fills a flag-mode combo box with check-box items named after the eGlyphOperations values,
 * rebuilding the list each time an inspectable is bound. An empty selection maps to the Default
 * name and its label key.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector.Font;

internal class InspectorFontGlyphOptions : ComboBox
{
    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
        // The list is rebuilt before the base call, so the items already exist when the base
        // binding runs.
        UpdateOptionsList();
        base.BindInspectable(_inspectable, _recurse);
    }

    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
    {
        base.SetInspectableTargets(_objects, _recurse);
    }

    public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
    {
        base.CoalesceInspectables(_objects, _recurse);
    }

    void UpdateOptionsList()
    {
        // Clearing first keeps repeated binds from adding duplicate items.
        SelectionListBox.RemoveAllListItems(true);

        IsFlagMode = true;
        FlagModeEmptySelectionValue = eGlyphOperations.Default.ToString();
        FlagModeNoneSelectedLabel = "ListBoxEnum_eGlyphOperations_Default";
        
        string[] optionsList = Enum.GetNames(typeof(eGlyphOperations));
        // Starting at 1 skips the first name in GetNames order, which is the lowest underlying
        // value, and Warping is skipped too.
        for (int i = 1; i < optionsList.Length; i++)
        {
            if (optionsList[i] == "Warping")
            {
                continue;
            }
            
            // For a name such as X the key becomes "Help_eGlyphOperations_X".
            string helpKey = "Help_eGlyphOperations_" + optionsList[i];
            AddItem(ListBox.CreateListItemWithHelp(optionsList[i], helpKey, true, MakeEnumCheckBoxItem(typeof(eGlyphOperations), optionsList[i]), false));
        }
    }
}
