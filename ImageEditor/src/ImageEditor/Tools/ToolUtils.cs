/*
 * Picks the selection mode from held hotkeys: Add Selection takes priority over Remove Selection,
 * and with neither held the mode is Replace.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Tools;

public sealed class ToolUtils
{
    internal static eImageSelectionMode GetSelectionMode()
    {
        eImageSelectionMode result = eImageSelectionMode.Replace;
        if (KeyboardShortcuts.Hotkey.IsPressed("Add Selection"))
        {
            result = eImageSelectionMode.Add;
        }
        else if (KeyboardShortcuts.Hotkey.IsPressed("Remove Selection"))
        {
            result = eImageSelectionMode.Subtract;
        }
        return result;
    }
}
