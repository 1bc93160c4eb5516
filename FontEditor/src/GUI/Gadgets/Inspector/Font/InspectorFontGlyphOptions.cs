/*
 * Fills a flag-mode combo box with the names of eGlyphOperations so several operations can be
 * ticked at once. The list is rebuilt on every BindInspectable call, before the base binding runs;
 * target changes and coalescing pass straight to the base class.
 */
using System;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector.Font
{
    class InspectorFontGlyphOptions : ComboBox
    {
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            UpdateOptionsList();
            base.BindInspectable(_inspectable, _recurse);
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            base.CoalesceInspectables(_objects, _recurse);
        }

        private void UpdateOptionsList()
        {
            SelectionListBox.RemoveAllListItems(true);

            // Specific ListBox setup
            IsFlagMode = true;
            // With nothing ticked, the value used is the GEN_NORMAL name, and the caption comes
            // from the default label key.
            FlagModeEmptySelectionValue = eGlyphOperations.GEN_NORMAL.ToString();
            FlagModeNoneSelectedLabel = "ListBoxEnum_eGlyphOperations_Default";

            String[] points = Enum.GetNames(typeof(eGlyphOperations));
            // Starts at 1, so the first name from Enum.GetNames, the one with the lowest
            // underlying value, gets no item.
            for (int i = 1; i < points.Length; ++i)
            {
                if (points[i] == "Warping")
                {
                    // Skip
                    continue;
                }

                string tooltip = "Help_eGlyphOperations_" + points[i];
                AddItem(ListBox.CreateListItemWithHelp(points[i], tooltip, true, MakeEnumCheckBoxItem(typeof(eGlyphOperations), points[i]), false));
            }
        }
    }
}
