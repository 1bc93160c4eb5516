using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys;

/// <summary>
/// A visual representation of a <see cref="HotkeyCombo"/>.
/// </summary>
internal class ComboDisplay : Grid
{
  
    /// <summary>
    /// A <see cref="Label"/> reading "Press a key..." for when the user is
    /// remapping a combo.
    /// </summary>
    public static ComboDisplay BeginRemapDisplay => CreateComboDisplayGridFromLabels(new List<Label>
    {
        new("Press a key...")
    });
    
    /// <summary>
    /// The Highlighting background colour for a <see cref="ComboDisplay"/>.
    /// </summary>
    [CSS("combo_grid_highlight_colour")] public static  Colour ComboGridHighlightColour { get; set; } = new (0xFF0E0E0E);

    /// <summary>
    /// Create a <see cref="ComboDisplay"/> from an existing <see cref="HotkeyCombo"/>.
    /// </summary>
    public static ComboDisplay FromHotkeyCombo(HotkeyCombo combo)
    {
        // A null or empty combo gives a grid with zero columns rather than null, so callers can
        // always place the result.
        if (combo == null || combo.IsEmpty)
        {
            return CreateComboDisplayGridFromLabels(new List<Label>());
        }

        List<Label> labels = new();
        // On macOS the modifiers are handed to KeyLabel as a whole. Elsewhere each modifier gets
        // its own label.
        Func<KeyModifiers, global::Core.CoreOS.Input.Key ,List<Label>> labelFunc = global::Core.CoreOS.System.Platform.OSType switch
        {
            OSType.MacOS   => CreateLabelsFromHotkeyComboMac,
            _               => CreateLabelsFromHotkeyComboWindows
        };

        foreach (global::Core.CoreOS.Input.Key item in combo.Keys)
        {
            // The same modifiers are rendered before every key of the combo. Each key's labels are
            // followed by a "=>" label.
            labels.AddRange(labelFunc.Invoke(combo.Modifiers, item));

            labels.Add(new Label("=>")
            {
                StyleName = "plus_label"
            });
        }
        
        // Remove the final plus label.
        if (labels.Count > 1)
        {
            // This drops the trailing "=>". For a combo with keys A and B on Windows with Ctrl,
            // the labels are Ctrl + A => Ctrl + B.
            labels.RemoveAt(labels.Count - 1);
        }

        return CreateComboDisplayGridFromLabels(labels);
    }

    #region Creation
    
    /// <summary>
    /// Private Constructor - use <see cref="BeginRemapDisplay"/> or
    /// <see cref="FromHotkeyCombo"/>.
    /// </summary>
    private ComboDisplay(int _width, int _height) : base(_width, _height, "grid_container")
    { }
    
    /// <summary>
    /// Given a <see cref="List{T}"/> of <see cref="Label"/>, create a
    /// <see cref="ComboDisplay"/>, using a column per <see cref="Label"/>.
    /// </summary>
    private static ComboDisplay CreateComboDisplayGridFromLabels(List<Label> labels)
    {
        int numLabels = labels.Count;
        // One column is made per label, with one row. A zero-label list gives a grid with zero
        // columns.
        ComboDisplay retVal = new (numLabels, 1);
        StyleManager.Set(retVal, "redefine_keys_style");
        retVal.Height = GUIMeasurement.DpiPixels(20);
        retVal.Left = GUIMeasurement.NativePixels(0);
        GridLayout[] columnLayout = new GridLayout[numLabels];

        for (int i = 0; i < labels.Count; i++)
        {
            // Only modifier labels styled "key_label" are highlighted and widened to at least 22
            // DPI pixels. Separator labels keep the default background.
            if (labels[i].StyleName == "key_label")
            {
                retVal[i, 0].MinWidth = GUIMeasurement.DpiPixels(22);
                retVal[i, 0].ContentColour = ComboGridHighlightColour;
            }
            retVal[i, 0].AddChildGadget(labels[i]);
            columnLayout[i] = new GridLayout(1, eGridLayoutMode.Auto);
        }
        
        retVal.GridColumnLayout = columnLayout;
        retVal.GridResizeMode = eGridResizeMode.ResizeGrid;

        return retVal;
    }
    
    /// <summary>
    /// Create a list of <see cref="Label"/> from a <see cref="HotkeyCombo"/> on Windows. 
    /// </summary>
    private static List<Label> CreateLabelsFromHotkeyComboWindows(KeyModifiers modifier, global::Core.CoreOS.Input.Key scancode)
    {
        List<Label> retVal = new();
        
        
        // A lone MacSuper modifier is hidden on non-Mac systems. A mix of flags that includes
        // MacSuper still lists each flag.
        if (modifier != KeyModifiers.None && modifier != KeyModifiers.Meta)
        {
            foreach (KeyModifiers individualModifier in modifier.GetIndividualModifierFlags())
            {
                string modifierString = individualModifier.ToDisplayString();
                // A modifier whose text matches the key is skipped, so Shift+Shift shows one
                // "Shift" rather than two.
                if (modifierString == scancode.ToDisplayString())
                {
                    // Since Shift+Shift is a valid combo, "Shift" can
                    // have the same value as the modifier.
                    continue;
                }
                retVal.Add(new Label(modifierString)
                {
                    StyleName = "key_label"
                });
                retVal.Add(new Label("+")
                {
                    StyleName = "plus_label"
                });
            }
        }

        retVal.Add(new KeyLabel(scancode));

        return retVal;
    }
    
    /// <summary>
    /// Create a list of <see cref="Label"/> from a <see cref="HotkeyCombo"/> on Mac OS.
    /// </summary>
    private static List<Label> CreateLabelsFromHotkeyComboMac(KeyModifiers modifier, global::Core.CoreOS.Input.Key scanCode)
    {
        return new List<Label> { new KeyLabel(scanCode, modifier) };
    }
    
    #endregion
}
